import java.io.BufferedReader;
import java.io.File;
import java.io.FileInputStream;
import java.io.InputStream;
import java.io.InputStreamReader;
import java.util.ArrayList;
import java.util.LinkedHashMap;
import java.util.List;
import java.util.Map;

/**
 * Reads what the telemetry-readers catalog names and prints one JSON object:
 * CLASSPATH=<jar> app_process / WeltTelemetryCollector <catalog.json>
 * Catalog: {"props": {name: property}, "settings": {name: "namespace/key"},
 * "files": {name: device path}, "maxFileBytes": n}. Missing values become null.
 */
public final class WeltTelemetryCollector {
    private final String text;
    private int at;

    private WeltTelemetryCollector(String text) { this.text = text; }

    public static void main(String[] args) throws Exception {
        if (args.length != 1) { System.err.println("usage: WeltTelemetryCollector <catalog.json>"); System.exit(2); }
        Object parsed = new WeltTelemetryCollector(new String(read(new File(args[0]), 65536), "UTF-8")).document();
        if (!(parsed instanceof Map)) throw new IllegalArgumentException("catalog is not an object");
        Map<?, ?> catalog = (Map<?, ?>) parsed;
        Object max = catalog.get("maxFileBytes");
        int limit = max instanceof Long ? (int) Math.min(1 << 20, (Long) max) : 4096;
        Map<String, Object> out = new LinkedHashMap<String, Object>();
        out.put("schemaVersion", 1L);
        Map<String, Object> props = new LinkedHashMap<String, Object>();
        for (Map.Entry<String, String> e : names(catalog.get("props")).entrySet())
            props.put(e.getKey(), blankToNull(run("getprop", e.getValue())));
        out.put("props", props);
        Map<String, Object> settings = new LinkedHashMap<String, Object>();
        for (Map.Entry<String, String> e : names(catalog.get("settings")).entrySet()) {
            String[] key = e.getValue().split("/", 2);
            String value = key.length == 2 ? run("settings", "get", key[0], key[1]) : null;
            settings.put(e.getKey(), value == null || value.equals("null") ? null : value);
        }
        out.put("settings", settings);
        Map<String, Object> files = new LinkedHashMap<String, Object>();
        for (Map.Entry<String, String> e : names(catalog.get("files")).entrySet()) {
            File file = new File(e.getValue());
            files.put(e.getKey(), file.isFile() ? new String(read(file, limit), "UTF-8").trim() : null);
        }
        out.put("files", files);
        StringBuilder json = new StringBuilder();
        write(json, out);
        System.out.println(json);
    }

    static Map<String, String> names(Object value) {
        Map<String, String> result = new LinkedHashMap<String, String>();
        if (value instanceof Map)
            for (Map.Entry<?, ?> e : ((Map<?, ?>) value).entrySet())
                if (e.getValue() instanceof String) result.put((String) e.getKey(), (String) e.getValue());
        return result;
    }

    static String blankToNull(String value) { return value == null || value.length() == 0 ? null : value; }

    static byte[] read(File file, int limit) throws Exception {
        InputStream in = new FileInputStream(file);
        try {
            byte[] buffer = new byte[(int) Math.min(limit, file.length())];
            int n = 0;
            for (int r; n < buffer.length && (r = in.read(buffer, n, buffer.length - n)) > 0; ) n += r;
            byte[] exact = new byte[n];
            System.arraycopy(buffer, 0, exact, 0, n);
            return exact;
        } finally { in.close(); }
    }

    static String run(String... command) {
        try {
            Process process = new ProcessBuilder(command).redirectErrorStream(true).start();
            BufferedReader reader = new BufferedReader(new InputStreamReader(process.getInputStream(), "UTF-8"));
            String line = reader.readLine();
            while (reader.readLine() != null) { }
            return process.waitFor() == 0 && line != null ? line.trim() : null;
        } catch (Exception e) { return null; }
    }

    static void write(StringBuilder out, Object value) {
        if (value == null) out.append("null");
        else if (value instanceof Long) out.append(value);
        else if (value instanceof Map) {
            out.append('{');
            boolean first = true;
            for (Map.Entry<?, ?> e : ((Map<?, ?>) value).entrySet()) {
                if (!first) out.append(',');
                first = false;
                write(out, e.getKey());
                out.append(':');
                write(out, e.getValue());
            }
            out.append('}');
        } else {
            String s = value.toString();
            out.append('"');
            for (int i = 0; i < s.length(); i++) {
                char c = s.charAt(i);
                if (c == '"' || c == '\\') out.append('\\').append(c);
                else if (c < 0x20) out.append(String.format("\\u%04x", (int) c));
                else out.append(c);
            }
            out.append('"');
        }
    }

    // A small JSON reader: objects, arrays, strings, integers, true, false, null.
    private Object document() {
        Object value = value();
        space();
        if (at != text.length()) throw new IllegalArgumentException("trailing catalog text");
        return value;
    }

    private void space() { while (at < text.length() && " \t\r\n\uFEFF".indexOf(text.charAt(at)) >= 0) at++; }

    private Object value() {
        space();
        if (at >= text.length()) throw new IllegalArgumentException("catalog ends early");
        char c = text.charAt(at);
        if (c == '{') {
            Map<String, Object> map = new LinkedHashMap<String, Object>();
            at++; space();
            if (text.charAt(at) == '}') { at++; return map; }
            do { space(); String key = string(); space(); expect(':'); map.put(key, value()); space(); } while (take(','));
            expect('}');
            return map;
        }
        if (c == '[') {
            List<Object> list = new ArrayList<Object>();
            at++; space();
            if (text.charAt(at) == ']') { at++; return list; }
            do { list.add(value()); space(); } while (take(','));
            expect(']');
            return list;
        }
        if (c == '"') return string();
        for (String word : new String[] { "true", "false", "null" })
            if (text.startsWith(word, at)) { at += word.length(); return word.equals("null") ? null : Boolean.valueOf(word); }
        int start = at;
        if (c == '-') at++;
        while (at < text.length() && Character.isDigit(text.charAt(at))) at++;
        return Long.parseLong(text.substring(start, at));
    }

    private boolean take(char c) { if (at < text.length() && text.charAt(at) == c) { at++; return true; } return false; }

    private void expect(char c) { if (!take(c)) throw new IllegalArgumentException("expected " + c + " at " + at); }

    private String string() {
        expect('"');
        StringBuilder s = new StringBuilder();
        while (at < text.length()) {
            char c = text.charAt(at++);
            if (c == '"') return s.toString();
            if (c != '\\') { s.append(c); continue; }
            char e = text.charAt(at++);
            switch (e) {
                case 'n': s.append('\n'); break;
                case 't': s.append('\t'); break;
                case 'r': s.append('\r'); break;
                case 'b': s.append('\b'); break;
                case 'f': s.append('\f'); break;
                case 'u': s.append((char) Integer.parseInt(text.substring(at, at + 4), 16)); at += 4; break;
                default: s.append(e);
            }
        }
        throw new IllegalArgumentException("unterminated string");
    }
}
