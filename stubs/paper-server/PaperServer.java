/*
 * Stand-in for the Paper server, used by the seed-preview tests. A game's server is not rebuilt
 * here: this program takes the command line that the app gives Paper (--nogui, --config,
 * --universe), reads level-seed from the config file, creates the world folder, prints Paper's
 * "Done (" line, answers "locate structure <id>" on standard input with a position computed from
 * the seed and the id, and exits on "stop". build.sh turns it into paper.jar.
 */
import java.io.BufferedReader;
import java.io.IOException;
import java.io.InputStreamReader;
import java.io.Reader;
import java.nio.file.Files;
import java.nio.file.Path;
import java.util.Properties;
import java.util.Random;

public final class PaperServer {
    /** Structures land up to this many blocks from spawn on each axis, wider than the app's preview radius. */
    private static final int SPREAD = 3000;

    public static void main(String[] args) throws IOException {
        Path config = Path.of("server.properties");
        Path universe = Path.of(".");
        for (int i = 0; i + 1 < args.length; i++) {
            if (args[i].equals("--config")) config = Path.of(args[i + 1]);
            if (args[i].equals("--universe")) universe = Path.of(args[i + 1]);
        }
        Properties properties = new Properties();
        try (Reader reader = Files.newBufferedReader(config)) {
            properties.load(reader);
        }
        long seed = Long.parseLong(properties.getProperty("level-seed", "0"));
        String level = properties.getProperty("level-name", "world");
        Files.createDirectories(universe.resolve(level).resolve("region"));
        log("Preparing level \"" + level + "\"");
        log("Done (0.100s)! For help, type \"help\"");

        BufferedReader input = new BufferedReader(new InputStreamReader(System.in));
        for (String line; (line = input.readLine()) != null; ) {
            line = line.trim();
            if (line.equals("stop")) {
                log("Stopping the server");
                return;
            }
            if (line.startsWith("locate structure ")) {
                locate(seed, line.substring("locate structure ".length()).trim());
            } else {
                log("Unknown or incomplete command, see below for error");
            }
        }
    }

    private static void locate(long seed, String id) {
        Random random = new Random(seed * 0x9E3779B97F4A7C15L + id.hashCode());
        int x = random.nextInt(2 * SPREAD + 1) - SPREAD;
        int z = random.nextInt(2 * SPREAD + 1) - SPREAD;
        long distance = Math.round(Math.sqrt((double) x * x + (double) z * z));
        log("The nearest " + id + " is at [" + x + ", ~, " + z + "] (" + distance + " blocks away)");
    }

    private static void log(String message) {
        System.out.println("[12:00:00 INFO]: " + message);
        System.out.flush();
    }
}
