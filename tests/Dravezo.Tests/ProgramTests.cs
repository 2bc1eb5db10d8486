/*
 * Runs the built program under mono on a private Xvfb display with openbox, pressing keys with
 * xdotool and closing its window with wmctrl. The tests then check what the program printed and
 * the save it left under its home folder. Desktop owns every process it starts and the temporary
 * home folder, and Start gathers all their output and error text into one shared record that
 * WaitForOutput and the timeout message read. A test lays down any save first, then calls Run,
 * finds the window by its exact title, presses keys, and waits up to 30 seconds for the program to
 * exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Solnevex.Dravezo;
using Xunit;

namespace Dravezo.Tests
{
    /// <summary>
    /// Dravezo.exe as a user runs it: on a display of its own with a window manager, driven with
    /// xdotool and wmctrl, its home folder (where saves go) a new one.
    /// </summary>
    sealed class Desktop : IDisposable
    {
        /// <summary>
        /// A new folder for each Desktop, passed as HOME, so no test sees another test's save;
        /// Dispose deletes it.
        /// </summary>
        public readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dravezo-home-" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly string Display;
        public Process Program;
        private readonly List<Process> started = new List<Process>();
        private readonly StringBuilder output = new StringBuilder();

        public Desktop()
        {
            // Display numbers are tried from 60 upward, skipping any that has a socket or lock
            // file, so a display that is already running is not reused.
            int number = 60;
            while (File.Exists("/tmp/.X11-unix/X" + number) || File.Exists("/tmp/.X" + number + "-lock"))
                number++;
            Display = ":" + number;
            Start("Xvfb", Display + " -screen 0 1024x768x24 -nolisten tcp", Home);
            // Xvfb is taken as ready once its socket file appears.
            Wait(() => File.Exists("/tmp/.X11-unix/X" + number), "the display");
            Start("openbox", "", Home);
            // Nothing reports when openbox has taken the display, so a fixed half second passes
            // before any window is opened.
            Thread.Sleep(500);
        }

        public string SaveFile { get { return Path.Combine(Home, "Dravezo", "save.dat"); } }

        public string Output { get { lock (output) return output.ToString(); } }

        public Process Start(string file, string arguments, string folder, Dictionary<string, string> environment = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["DISPLAY"] = Display;
            info.EnvironmentVariables["HOME"] = Home;
            // Extra variables are set after DISPLAY and HOME, so they can override those two.
            foreach (KeyValuePair<string, string> variable in environment ?? new Dictionary<string, string>())
                info.EnvironmentVariables[variable.Key] = variable.Value;
            Process process = Process.Start(info);
            // Both streams of every process feed one builder; the handlers run on other threads,
            // so appends and reads share one lock.
            DataReceivedEventHandler keep = (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += keep;
            process.ErrorDataReceived += keep;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Kept so that Dispose can stop the process.
            started.Add(process);
            return process;
        }

        /// <summary>Starts Dravezo.exe in the given working folder.</summary>
        public void Run(string folder)
        {
            Program = Start("mono", "\"" + Path.Combine(Scene.Bin, "Dravezo.exe") + "\"", folder);
        }

        /// <summary>Runs a tool on this display and gives what it printed.</summary>
        public string Command(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["DISPLAY"] = Display;
            using (Process process = Process.Start(info))
            {
                // Reading all the output before WaitForExit keeps a full pipe from stalling the
                // tool.
                string printed = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return printed;
            }
        }

        public string Window(string title)
        {
            string window = null;
            Wait(() =>
            {
                // The name is anchored at both ends so the main title does not also match the
                // longer titles of exception windows; the first non-empty line xdotool prints is
                // the window id, and Wait retries until one appears.
                window = Command("xdotool", "search --onlyvisible --name \"^" + title + "$\"").Split('\n').FirstOrDefault(line => line.Length > 0);
                return window != null;
            }, "the window " + title);
            return window;
        }

        /// <summary>Focuses the window and presses the keys (xdotool key names) one after another.</summary>
        public void Keys(string window, string keys)
        {
            // A second's pause lets earlier keys take effect; --sync waits until the window has
            // focus, and the keys are sent 150 ms apart.
            Thread.Sleep(1000);
            Command("xdotool", "windowfocus --sync " + window);
            Command("xdotool", "key --delay 150 " + keys);
        }

        public void WaitForOutput(string text)
        {
            Wait(() => Output.Contains(text), text);
        }

        public void Wait(Func<bool> until, string what)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Polls every 200 ms, and after 60 seconds gives up with a TimeoutException that
            // carries everything the processes printed.
            while (!until())
            {
                if (stopwatch.Elapsed.TotalSeconds > 60)
                    throw new TimeoutException("Waited in vain for " + what + "; the programs printed:\n" + Output);
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // Processes stop newest first: the program, then openbox, then Xvfb. A process that
            // has already gone may throw InvalidOperationException, which is ignored, as is an
            // IOException while deleting the home folder.
            started.Reverse();
            foreach (Process process in started)
            {
                try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
            }
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// What needs Program's own window, key handler and message loop.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The exact title of the main window, which Window matches from start to end.
        /// </summary>
        private const string Title = "Dravezo 1.0.0";

        [Fact]
        public void StartsPlaysFlipsFullScreenAndSavesWhenClosed()
        {
            using (Desktop desktop = new Desktop())
            {
                desktop.Run(Scene.Bin);
                string window = desktop.Window(Title);
                // The window opens with RenderForm's 800 x 600 client area.
                Assert.Contains("Geometry: 800x600", desktop.Command("xdotool", "getwindowgeometry " + window));

                desktop.Keys(window, "alt+Return");
                desktop.WaitForOutput("IsFullScreen = True");
                // The same keys the game tests use to start a new hero named Ann: to the menu,
                // into the name field, the name, then start.
                desktop.Keys(window, "Tab Return Tab A n n Tab Return");
                desktop.WaitForOutput("SetName(Ann)");
                Map world = World.Wilderness;
                Vector3 spawn = world.PlayerSpawnPoint;
                // Works out whether W can move the hero, by testing the tile north of the spawn
                // with Z wrapped at the 1025-tile world size.
                bool open = !Game.IsTileBlocked(world.Terrain, spawn.X, Game.Wrap(spawn.Z + 1, 1025));
                desktop.Keys(window, "w alt+Return");
                desktop.WaitForOutput("IsFullScreen = False");
                // SetDateTime is printed once per HUD update, so seeing more than one new line
                // shows the game is still running after leaving full screen.
                int ticks = desktop.Output.Split('\n').Count(line => line.StartsWith("SetDateTime("));
                desktop.Wait(() => desktop.Output.Split('\n').Count(line => line.StartsWith("SetDateTime(")) > ticks + 1, "the clock to tick");

                // Closing the window the way a user would; the program must save before it exits.
                desktop.Command("wmctrl", "-c \"" + Title + "\"");
                Assert.True(desktop.Program.WaitForExit(30000));
                Player saved = Save.Read(Path.GetDirectoryName(desktop.SaveFile)).Player;
                Assert.Equal("Ann", saved.Name);
                // The saved Z is one tile north only if that tile was open.
                Assert.Equal(open ? Game.Wrap(spawn.Z + 1, 1025) : spawn.Z, saved.Position.Z);
            }
        }

        [Fact]
        public void QuitExitsWithoutSaving()
        {
            using (Desktop desktop = new Desktop())
            {
                desktop.Run(Scene.Bin);
                // These keys choose quit from the first screen; the program must exit and leave no
                // save behind.
                desktop.Keys(desktop.Window(Title), "Tab Tab Tab Return");
                Assert.True(desktop.Program.WaitForExit(30000));
                Assert.False(File.Exists(desktop.SaveFile));
            }
        }

        [Fact]
        public void TheHerosDeathDropsHisItemsShowsTheMessageAndExits()
        {
            Vector3 here = World.Find(World.Wilderness, (x, z) => World.Open(World.Wilderness, x, z) && World.Open(World.Wilderness, x + 1, z));
            using (Desktop desktop = new Desktop())
            {
                Player hero = Save.Hero("Pia", here);
                // A hero at 0 health, with a bear in combat and large stats beside him, is
                // expected to die once play begins.
                hero.GeneralStats.Health = 0;
                hero.Inventory.Add(Save.Bag(1, 1));
                Save save = new Save(hero);
                save.Mobiles.Add(Save.Mobile(1, MobileType.Bear, new Vector3(here.X + 1, 0, here.Z), 9, 1000, 9, true));
                // The save is written into the Dravezo folder under HOME before the program
                // starts, so the keys that follow lead into it.
                save.Write(Directory.CreateDirectory(Path.GetDirectoryName(desktop.SaveFile)).FullName);

                desktop.Run(Scene.Bin);
                desktop.Keys(desktop.Window(Title), "Tab Tab Return");
                // The death message is shown in a window titled only Dravezo, and Return dismisses
                // it.
                desktop.Keys(desktop.Window("Dravezo"), "Return");
                Assert.True(desktop.Program.WaitForExit(30000));
                Save saved = Save.Read(Path.GetDirectoryName(desktop.SaveFile));
                Assert.True(saved.Player.GeneralStats.Health < 0);
                Assert.Empty(saved.Player.Inventory);
                // The hero's single item lies on the tile where he died, and his bags are empty.
                Assert.Equal((ItemType)1, saved.Items.Single().Item);
                Assert.Equal(here, saved.Items.Single().Position);
            }
        }

        [Fact]
        public void AnUnhandledExceptionIsMailedWhenTheUserSaysYes()
        {
            using (Desktop desktop = new Desktop())
            {
                // With no mail server, the failure is shown and the program ends.
                string empty = Directory.CreateDirectory(Path.Combine(desktop.Home, "empty")).FullName;
                // Started in an empty folder, the program finds no shader file, and the
                // FileNotFoundException is shown in a window whose title names it.
                desktop.Run(empty);
                desktop.Keys(desktop.Window(Title + ": System.IO.FileNotFoundException"), "Return");
                // Return answers the exception window and then the prompt on the main window.
                desktop.Keys(desktop.Window(Title), "Return");
                Assert.True(desktop.Program.WaitForExit(30000));

                string mails = Directory.CreateDirectory(Path.Combine(desktop.Home, "mails")).FullName;
                // The mail script is found five folders above the build output; MAIL_STUB_DIR
                // names the folder the mails are written to.
                string start = Path.GetFullPath(Path.Combine(Scene.Bin, "../../../../../stubs/mail/start.sh"));
                Dictionary<string, string> environment = new Dictionary<string, string> { { "MAIL_STUB_DIR", mails }, { "MAIL_STUB_STATE", Path.Combine(desktop.Home, "mail") } };
                Assert.True(desktop.Start("sh", "\"" + start + "\"", desktop.Home, environment).WaitForExit(60000));
                try
                {
                    desktop.Run(empty);
                    desktop.Keys(desktop.Window(Title + ": System.IO.FileNotFoundException"), "Return");
                    desktop.Keys(desktop.Window(Title), "Return");
                    // Each mail leaves an .eml file and a .body.txt with its text; the body must
                    // hold the exception and name Renderer.
                    desktop.Wait(() => Directory.GetFiles(mails, "*.eml").Length > 0, "the mail");
                    string body = File.ReadAllText(Directory.GetFiles(mails, "*.body.txt").Single());
                    Assert.Contains("System.IO.FileNotFoundException: Shader file not found", body);
                    Assert.Contains("Solnevex.Dravezo.Renderer", body);
                }
                finally
                {
                    // The mail server is stopped even when an assert fails.
                    desktop.Start("sh", "\"" + start + "\" stop", desktop.Home, environment).WaitForExit(10000);
                }
            }
        }
    }
}
