// Stand-in for the maker's Java launcher jar, which is not part of this project. It prints every
// argument and every landaren.* system property it received, one per line, and exits 0, so a run
// shows what the host handed on.
import java.util.TreeSet;

public class LandarenLauncher {
    public static void main(String[] args) {
        for (String a : args) System.out.println("arg: " + a);
        for (String k : new TreeSet<String>(System.getProperties().stringPropertyNames()))
            if (k.startsWith("landaren.")) System.out.println(k + "=" + System.getProperty(k));
    }
}
