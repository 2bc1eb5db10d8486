/*
 * Starts a windowed game, routes window input to it and drives it from an idle loop. Main builds
 * the window, the renderer, a save folder and the game in that order, then hooks the events and
 * runs the message loop. While Windows has no messages waiting, the idle handler renders the
 * current screen and advances play once per second. Key presses during play are turned into moves,
 * actions and two-step drop or equip commands, kept in static flags between key events. Unhandled
 * exceptions show a dialog that can email a report, and the game is saved and disposed on close or
 * exit.
 */
using SlimDX;
using SlimDX.Windows;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Threading;
using System.Windows.Forms;

namespace Solnevex.Dravezo
{
    public class Program
    {
        /// <summary>
        /// True when the window message queue is empty. The idle loop checks it so that it yields
        /// as soon as input or paint messages arrive.
        /// </summary>
        private static bool IsIdle
        {
            get
            {
                NativeMethods.Message message;
                // With a zero remove flag, PeekMessage only looks at the queue and leaves any
                // message in it. So a false result means there is nothing to process.
                return !NativeMethods.PeekMessage(out message, IntPtr.Zero, 0u, 0u, 0u);
            }
        }

        /// <summary>
        /// Shows the exception type, message and target site in a Yes/No box and, on Yes, mails the
        /// full exception text. Only SmtpException is caught, so any other error from sending
        /// leaves this method.
        /// </summary>
        public static void ReportException(Exception exception)
        {
            Form parent = null;
            // The box is owned by the main window only while that window has a live handle.
            // Otherwise a null owner shows it on its own, which also covers errors raised before
            // the window exists or after it closes.
            if (mainWindow != null && !mainWindow.IsDisposed && mainWindow.IsHandleCreated)
                parent = mainWindow;
            string productName = Application.ProductName;
            string productVersion = Application.ProductVersion;
            string fullName = productName + " " + productVersion;
            // The caption also becomes the mail subject, so a report's subject names the product,
            // version and exception type.
            string caption = fullName + ": " + exception.GetType().ToString();
            string question = "Would you like to send an error report? No personal information will be included.";
            string text = exception.Message + Environment.NewLine + " at " + exception.TargetSite.ToString() + Environment.NewLine + Environment.NewLine + question;
            DialogResult dialogResult = MessageBox.Show(parent, text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Hand);
            if (dialogResult == DialogResult.Yes)
            {
                // Host and port come from the mailSettings of Dravezo.exe.config. EnableSsl starts a
                // plain SMTP connection and then upgrades it with STARTTLS. Send blocks until the
                // server answers, and a failure is shown instead of the thanks.
                using (SmtpClient smtpClient = new SmtpClient())
                {
                    NetworkCredential credential = new NetworkCredential("reports@mail.example", "<SMTP_PASSWORD>");
                    smtpClient.EnableSsl = true;
                    smtpClient.Credentials = credential;
                    try
                    {
                        // The body is exception.ToString(), which includes the stack trace and any
                        // inner exceptions, not just the message shown to the user.
                        smtpClient.Send("sender@mail.example", "reports@mail.example", caption, exception.ToString());
                        MessageBox.Show(parent, "The error report was sent successfully, thank you.", fullName);
                    }
                    catch (SmtpException smtpException)
                    {
                        MessageBox.Show(parent, "The error report could not be sent: " + smtpException.Message, fullName);
                    }
                }
            }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // This must run before any window is created. CatchException sends UI-thread
            // exceptions to Application.ThreadException instead of letting them end the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
            mainWindow = new RenderForm(Application.ProductName + " " + Application.ProductVersion);
            // The renderer needs the window, and the game needs both, so their construction order
            // cannot change.
            renderer = new Renderer(mainWindow, "Assets/Shaders");
            // Saves live in a folder named after the product under the user's documents folder. It
            // is created on first run and handed to the game.
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Application.ProductName);
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);
            game = new Game(mainWindow, renderer, folderPath);
            mainWindow.FormClosing += OnMainWindowClosing;
            mainWindow.KeyDown += OnMainWindowKeyDown;
            mainWindow.KeyUp += OnMainWindowKeyUp;
            mainWindow.KeyPress += OnKeyPress;
            mainWindow.MouseDown += OnMouseDown;
            mainWindow.MouseUp += OnMouseUp;
            mainWindow.MouseMove += OnMouseMove;
            // The scene is set up only after the game exists and its handlers are attached. Idle
            // rendering starts once Application.Run pumps messages.
            renderer.InitialiseScene();
            Application.ThreadException += new ThreadExceptionEventHandler(OnApplicationThreadException);
            Application.ApplicationExit += OnApplicationExit;
            Application.Idle += OnApplicationIdle;
            // Starting the clock just before the loop means the first game update comes about a
            // second after launch.
            stopwatch.Start();
            Application.Run(mainWindow);
        }

        private static void OnKeyPress(object sender, KeyPressEventArgs e)
        {
            game.KeyPress(e);
        }

        private static void OnMainWindowClosing(object sender, FormClosingEventArgs e)
        {
            // Cleanup runs here and again on ApplicationExit. Its null checks make the second call
            // skip the save and dispose.
            Cleanup();
        }

        private static void OnMouseMove(object sender, MouseEventArgs e)
        {
            game.MouseMove(e);
        }

        private static void OnMouseUp(object sender, MouseEventArgs e)
        {
            game.MouseUp(e);
        }

        private static void OnMouseDown(object sender, MouseEventArgs e)
        {
            game.MouseDown(e);
        }

        private static void OnMainWindowKeyUp(object sender, KeyEventArgs e)
        {
            game.KeyUp(e);
        }

        /// <summary>
        /// Alt+Enter toggles fullscreen in every state and returns early, so the game never sees
        /// it. During play, keys are handled here and not forwarded to game.KeyDown. In other
        /// states, every key except Alt+Enter is passed on.
        /// </summary>
        private static void OnMainWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Alt && e.KeyCode == Keys.Return)
            {
                renderer.IsFullscreen = !renderer.IsFullscreen;
                return;
            }
            if (game.GameState == GameState.Playing)
            {
                switch (e.KeyCode)
                {
                    case Keys.D0:
                        // A digit acts only when an R or E prompt is pending, and it clears that
                        // prompt after use. With no prompt, a digit does nothing. If both prompts
                        // are pending, the slot is dropped first and then equipped.
                        if (drop)
                        {
                            game.Drop(0);
                            drop = false;
                        }
                        if (equip)
                        {
                            game.Equip(0);
                            equip = false;
                            break;
                        }
                        break;
                    case Keys.D1:
                        if (drop)
                        {
                            game.Drop(1);
                            drop = false;
                        }
                        if (equip)
                        {
                            game.Equip(1);
                            equip = false;
                            break;
                        }
                        break;
                    case Keys.D2:
                        if (drop)
                        {
                            game.Drop(2);
                            drop = false;
                        }
                        if (equip)
                        {
                            game.Equip(2);
                            equip = false;
                            break;
                        }
                        break;
                    case Keys.D3:
                        if (drop)
                        {
                            game.Drop(3);
                            drop = false;
                        }
                        if (equip)
                        {
                            game.Equip(3);
                            equip = false;
                            break;
                        }
                        break;
                    case Keys.D4:
                        if (drop)
                        {
                            game.Drop(4);
                            drop = false;
                        }
                        if (equip)
                        {
                            game.Equip(4);
                            equip = false;
                            break;
                        }
                        break;
                    case Keys.D5:
                        if (drop)
                        {
                            game.Drop(5);
                            drop = false;
                        }
                        if (equip)
                        {
                            game.Equip(5);
                            equip = false;
                            break;
                        }
                        break;
                    case Keys.D6:
                        if (drop)
                        {
                            game.Drop(6);
                            drop = false;
                        }
                        if (equip)
                        {
                            game.Equip(6);
                            equip = false;
                            break;
                        }
                        break;
                    case Keys.D7:
                        if (drop)
                        {
                            game.Drop(7);
                            drop = false;
                        }
                        if (equip)
                        {
                            game.Equip(7);
                            equip = false;
                            break;
                        }
                        break;
                    case Keys.D8:
                        if (drop)
                        {
                            game.Drop(8);
                            drop = false;
                        }
                        if (equip)
                        {
                            game.Equip(8);
                            equip = false;
                            break;
                        }
                        break;
                    case Keys.D9:
                        if (drop)
                        {
                            game.Drop(9);
                            drop = false;
                        }
                        if (equip)
                        {
                            game.Equip(9);
                            equip = false;
                            break;
                        }
                        break;
                    case Keys.A:
                        // Moves are unit steps as (x, y). A and D change x by -1 and +1, while S
                        // and W change y by -1 and +1, so W increases y.
                        game.MovePlayer(-1, 0);
                        break;
                    case Keys.D:
                        game.MovePlayer(1, 0);
                        break;
                    case Keys.E:
                        // E only shows the prompt and arms the flag. The next digit key picks the
                        // item slot, and Escape cancels.
                        game.DisplayMessage("Item to equip [0-9, Esc]?");
                        equip = true;
                        break;
                    case Keys.F:
                        game.Activate();
                        break;
                    case Keys.R:
                        game.DisplayMessage("Item to drop [0-9, Esc]?");
                        drop = true;
                        break;
                    case Keys.S:
                        game.MovePlayer(0, -1);
                        break;
                    case Keys.W:
                        game.MovePlayer(0, 1);
                        break;
                    case Keys.Escape:
                        // Escape clears both pending prompts. It does nothing else during play.
                        drop = false;
                        equip = false;
                        break;
                }
            }
            else
            {
                game.KeyDown(e);
            }
        }

        private static void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, and the cast yields null when a non-Exception
            // was thrown.
            Exception exception = e.ExceptionObject as Exception;
            ReportException(exception);
        }

        private static void OnApplicationThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ReportException(e.Exception);
        }

        private static void OnApplicationIdle(object sender, EventArgs e)
        {
            // Loops until a message is queued or the window loses its handle, then returns so
            // WinForms can process input. Idle fires again when the queue next empties.
            while (IsIdle && mainWindow.IsHandleCreated)
            {
                switch (game.GameState)
                {
                    case GameState.MainMenu:
                        game.RenderMenu();
                        break;
                    case GameState.Playing:
                        // The game advances at most once per elapsed second, while rendering runs
                        // on every pass. For example, at 2.4 seconds since the last restart,
                        // Update runs once, the clock restarts at zero, and the next update waits
                        // another full second.
                        if (stopwatch.ElapsedMilliseconds >= 1000)
                        {
                            stopwatch.Restart();
                            game.Update();
                        }
                        if (game != null)
                            game.RenderGame();
                        break;
                }
                // Sleep(0) gives up the rest of the time slice to other ready threads without
                // putting a fixed delay on rendering.
                Thread.Sleep(0);
            }
        }

        private static void OnApplicationExit(object sender, EventArgs e)
        {
            Cleanup();
        }

        /// <summary>
        /// The game is saved before it is disposed, and the game before the renderer it was built
        /// with. Setting each field to null lets a repeated call skip work already done.
        /// </summary>
        private static void Cleanup()
        {
            stopwatch.Stop();
            if (game != null)
            {
                game.Save();
                game.Dispose();
                game = null;
            }
            if (renderer != null)
            {
                renderer.Dispose();
                renderer = null;
            }
        }

        private static Game game;
        private static RenderForm mainWindow;
        private static Renderer renderer;
        private static Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// These persist between key events and carry a drop or equip prompt from the R or E key to
        /// the following digit key.
        /// </summary>
        private static bool drop = false;
        private static bool equip = false;
    }
}
