import java.io.BufferedReader;
import java.io.File;
import java.io.FileInputStream;
import java.io.FileReader;
import java.io.InputStream;
import java.security.MessageDigest;
import java.util.HashSet;

/**
 * TalleTor's helper on the head unit, run as
 * CLASSPATH=<jar> app_process / TalleTorHelper <verb> ...
 * hash <file>...                  one "<sha256> <file>" line per file
 * space <dir>                     free bytes of that file system (digits only)
 * verify-restore <dir> <indexSha> exit 0 when <dir>/index.txt hashes to indexSha and every
 *                                 "sha256|size|name" line matches its file
 */
public final class TalleTorHelper {
    private TalleTorHelper() {}

    public static void main(String[] args) throws Exception {
        String verb = args.length > 0 ? args[0] : "";
        if (verb.equals("hash") && args.length > 1) {
            int status = 0;
            for (int i = 1; i < args.length; i++) {
                File file = new File(args[i]);
                if (!file.isFile()) { System.err.println("hash: not a file: " + args[i]); status = 1; continue; }
                System.out.println(sha256(file) + " " + args[i]);
            }
            System.exit(status);
        } else if (verb.equals("space") && args.length == 2) {
            System.out.println(space(args[1]));
        } else if (verb.equals("verify-restore") && args.length == 3) {
            String problem = verifyRestore(new File(args[1]), args[2]);
            if (problem != null) { System.err.println("verify-restore: " + problem); System.exit(1); }
            System.out.println("verify-restore: ok");
        } else {
            System.err.println("usage: TalleTorHelper hash <file>... | space <dir> | verify-restore <dir> <sha256>");
            System.exit(2);
        }
    }

    static String sha256(File file) throws Exception {
        MessageDigest digest = MessageDigest.getInstance("SHA-256");
        InputStream in = new FileInputStream(file);
        try {
            byte[] buffer = new byte[65536];
            for (int n; (n = in.read(buffer)) > 0; ) digest.update(buffer, 0, n);
        } finally { in.close(); }
        StringBuilder hex = new StringBuilder();
        for (byte b : digest.digest()) hex.append(String.format("%02x", b & 0xff));
        return hex.toString();
    }

    static long space(String dir) {
        return new File(dir).getUsableSpace();
    }

    static String verifyRestore(File dir, String indexSha) throws Exception {
        File index = new File(dir, "index.txt");
        if (!indexSha.matches("[0-9a-f]{64}")) return "bad index hash argument";
        if (!index.isFile() || !sha256(index).equals(indexSha)) return "index.txt does not match";
        BufferedReader reader = new BufferedReader(new FileReader(index));
        HashSet<String> names = new HashSet<String>();
        try {
            for (String line; (line = reader.readLine()) != null; ) {
                String[] part = line.split("\\|", -1);
                if (part.length != 3 || !part[0].matches("[0-9a-f]{64}") || !part[1].matches("[0-9]{1,12}")
                    || !part[2].matches("[A-Za-z0-9._-]+(/[A-Za-z0-9._-]+)*") || ("/" + part[2] + "/").contains("/../")
                    || ("/" + part[2] + "/").contains("/./") || !names.add(part[2]))
                    return "malformed line: " + line;
                File file = new File(dir, part[2]);
                if (!file.isFile() || file.length() != Long.parseLong(part[1]) || !sha256(file).equals(part[0]))
                    return "file does not match: " + part[2];
            }
        } finally { reader.close(); }
        return names.isEmpty() ? "empty index" : null;
    }
}
