/*
 * Finds hosts on the local IPv4 networks that accept TCP connections on port 5555. Targets walks
 * interfaces that are up and not loopback or tunnel, skips link-local addresses, and collects host
 * addresses from each subnet into one deduplicated set of at most 8192 entries. Scan probes them
 * with at most 48 connects in flight and reports each host that answers within 350 ms through
 * found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;

namespace TalleTor {
 public static class NetworkScanner {
  public static List<string> Targets(Action<string> log){
   var targets=new HashSet<string>();
   foreach(var ni in NetworkInterface.GetAllNetworkInterfaces()){
    if(ni.OperationalStatus!=OperationalStatus.Up||ni.NetworkInterfaceType==NetworkInterfaceType.Loopback||ni.NetworkInterfaceType==NetworkInterfaceType.Tunnel)continue;
    foreach(var address in ni.GetIPProperties().UnicastAddresses){
     if(address.Address.AddressFamily!=AddressFamily.InterNetwork||address.IPv4Mask==null)continue;
     var ipb=address.Address.GetAddressBytes();
     if(ipb[0]==169&&ipb[1]==254)continue;
     var mask=address.IPv4Mask.GetAddressBytes();
     uint ip=ToUInt(ipb),m=ToUInt(mask), start=ip&m, end=start|~m;
     // A subnet wider than 4096 addresses, such as a /16 where end minus start is 65535, is
     // narrowed to the /24 that contains the host address.
     if(end-start>4095){start=ip&0xFFFFFF00;end=start|0xFF;if(log!=null)log(ni.Name+": большая подсеть; поиск в текущем /24. Другую ГУ можно указать вручную.");}
     if(log!=null)log("Поиск TCP 5555: "+new IPAddress(ToBytes(start))+" — "+new IPAddress(ToBytes(end)));
     for(uint v=start+1;v<end&&targets.Count<8192;v++)if(v!=ip)targets.Add(new IPAddress(ToBytes(v)).ToString());
    }
   }
   return targets.ToList();
  }
  /// <summary>
  /// The address bytes are read in network (big-endian) order, and ToBytes reverses the conversion.
  /// </summary>
  static uint ToUInt(byte[] b){return (uint)((((b[0]<<8)|b[1])<<8|b[2])<<8|b[3]);}
  static byte[] ToBytes(uint value){return new[]{(byte)(value>>24),(byte)(value>>16),(byte)(value>>8),(byte)value};}
  public static async Task Scan(Action<string> log,Action<string> found){
   var targets=Targets(log);var gate=new SemaphoreSlim(48);
   if(targets.Count==0){log("Не найдена активная IPv4 сеть. Подключитесь к одной сети с ГУ.");return;}
   var tasks=targets.Select(async target=>{
    await gate.WaitAsync();
    try{using(var client=new TcpClient()){var task=client.ConnectAsync(target,5555);
     // A connect that misses the 350 ms window is not awaited further, and the client is disposed
     // when the using block ends. Connection errors are swallowed, so a refused port is simply not
     // reported.
     if(await Task.WhenAny(task,Task.Delay(350))==task){try{await task;if(client.Connected)found(target);}catch{}}}}finally{gate.Release();}
   }).ToArray();
   await Task.WhenAll(tasks);gate.Dispose();log("Поиск завершен. Найденный открытый порт проверяется как ADB при подключении.");
  }
 }
}
