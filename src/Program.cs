/*
 * Chooses a game address and opens it: the first of two hosted copies whose engine script answers
 * over HTTPS with the expected marker, otherwise the bundled local page. Main prefers an installed
 * Edge in app mode with its own profile folder and otherwise falls back to the shell's default
 * handler. A "--offline" argument skips the network probes. Exit code 0 means something was
 * launched; 1 means a message box explained the failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;

// Windows launcher for SUDOKU. Installed files are assets only; this small
// program chooses the online or offline game and opens it in Edge.
internal static class SudokuKing {
    /// <summary>
    /// Hosted copies are probed in field order, so the second is tried only when this one fails.
    /// </summary>
    private static readonly Uri VelnovoDigital = new Uri("https://www.pannudigital.example/sudoku/");
    private static readonly Uri Railway = new Uri(
        "https://velnovo-sudoku-studio.example/"
    );

    [STAThread]
    private static int Main(string[] args) {
        try {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            bool offlineOnly = Array.Exists(args, delegate(string arg) {
                return string.Equals(arg, "--offline", StringComparison.OrdinalIgnoreCase);
            });
            Uri selected = ChooseGame(offlineOnly);
            string edge = FindEdge();
            // If no Edge executable is found, or starting it throws one of the caught exceptions,
            // control falls through to the shell launch below.
            if (edge != null) {
                try {
                    // A separate user-data directory keeps the game window apart from the user's
                    // normal browser profile.
                    string profileDirectory = ProfileDirectory();
                    Directory.CreateDirectory(profileDirectory);
                    Process.Start(new ProcessStartInfo {
                        FileName = edge,
                        Arguments =
                            "--no-first-run --no-default-browser-check " +
                            "--user-data-dir=" + Quote(profileDirectory) +
                            " --app=" + Quote(selected.AbsoluteUri),
                        UseShellExecute = false
                    });
                    return 0;
                } catch (System.ComponentModel.Win32Exception) {
                } catch (IOException) {
                } catch (UnauthorizedAccessException) {
                }
            }
            // With UseShellExecute true, Windows opens the address with its registered handler,
            // whether it is a web URL or a file URI.
            Process.Start(new ProcessStartInfo {
                FileName = selected.AbsoluteUri,
                UseShellExecute = true
            });
            return 0;
        } catch (FileNotFoundException) {
            // Reached when ChooseGame finds no responding hosted copy and no bundled page.
            MessageBox.Show(
                "The bundled offline game is missing. Run SUDOKU Setup again to repair it.",
                "SUDOKU — Ankon Ki Paheli",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
            return 1;
        } catch (Exception) {
            MessageBox.Show(
                "SUDOKU could not open a browser. Install or enable Microsoft Edge or another modern browser, then try again.",
                "SUDOKU — Ankon Ki Paheli",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
            return 1;
        }
    }

    private static Uri ChooseGame(bool offlineOnly) {
        if (!offlineOnly) {
            if (GameIsAvailable(VelnovoDigital)) return VelnovoDigital;
            if (GameIsAvailable(Railway)) return Railway;
        }
        string local = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "game",
            "index.html"
        );
        if (File.Exists(local)) return new Uri(Path.GetFullPath(local));
        throw new FileNotFoundException(
            "The offline game files are missing. Run setup again.",
            local
        );
    }

    private static bool GameIsAvailable(Uri game) {
        try {
            // Each base ends with '/', so .../sudoku/ resolves to .../sudoku/engine.js.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                new Uri(game, "engine.js")
            );
            request.Method = "GET";
            request.Timeout = 3500;
            request.ReadWriteTimeout = 2500;
            request.UserAgent = "SudokuAnkonKiPaheli/1.1.0 (Windows)";
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                // ResponseUri is the final address after redirects, so a redirect to plain HTTP
                // counts as unavailable.
                if (response.ResponseUri.Scheme != Uri.UriSchemeHttps) return false;
                char[] buffer = new char[4096];
                // Only the first 4096 characters are searched for the marker.
                int count = reader.ReadBlock(buffer, 0, buffer.Length);
                return new string(buffer, 0, count)
                    .IndexOf("SudokuEngine", StringComparison.Ordinal) >= 0;
            }
        } catch (WebException) {
            // Timeouts, DNS failures and error status codes all surface as WebException.
            return false;
        } catch (IOException) {
            return false;
        }
    }

    private static string FindEdge() {
        // The first of these roots that contains Microsoft\Edge\Application\msedge.exe wins; empty
        // roots are skipped.
        string[] roots = new string[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };
        foreach (string root in roots) {
            if (string.IsNullOrEmpty(root)) continue;
            string candidate = Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static string ProfileDirectory() {
        string configured = Environment.GetEnvironmentVariable("VELNOVO_SUDOKU_PROFILE_DIR");
        if (!string.IsNullOrWhiteSpace(configured) && Path.IsPathRooted(configured)) {
            string full = Path.GetFullPath(configured);
            // Drive roots are rejected; for example "D:\Games\Profile\" becomes
            // "D:\Games\Profile", while "D:\" falls back to the per-user default.
            if (full != Path.GetPathRoot(full)) return full.TrimEnd(Path.DirectorySeparatorChar);
        }
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Velnovo Digital",
            "Sudoku King",
            "Browser"
        );
    }

    private static string Quote(string value) {
        // The value sits inside double quotes on a single command line, where a quote or line
        // break would end or split the argument.
        if (value.Contains("\"") || value.Contains("\r") || value.Contains("\n")) {
            throw new ArgumentException("Invalid launch argument.");
        }
        return "\"" + value + "\"";
    }
}
