using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Components3;
using Taltevan.C3;
using Talrarel.Globals.Localization;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Talrarel.Tests")]

namespace Talrarel.Globals.Utilities
{
    public static class C3Utilities
    {
        /// <summary>
        /// Time to wait for the results of a command typed in the console.
        /// </summary>
        private const uint ConsoleCommandTimeoutMs = 5000;

        /// <summary>
        /// Error code of a result that did not come.
        /// </summary>
        private const int NoReplyErrorCode = 33281;

        /// <summary>
        /// Opens a terminal on the live link and returns when the user closes it. Each line typed
        /// is sent to the instrument as a command followed by up to three arguments, separated by
        /// spaces, and its results are listed below it. In service mode the data bytes of each
        /// result are listed as well.
        /// </summary>
        public static void ShowConsole(RealtimeSession session, bool serviceMode, WindowInteropHelper owner)
        {
            var output = new TextBox
            {
                IsReadOnly = true,
                FontFamily = new FontFamily("Consolas"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.NoWrap
            };
            var input = new TextBox { FontFamily = new FontFamily("Consolas") };
            var closeButton = new Button { Content = Lang.Common_Close, MinWidth = 80, Margin = new Thickness(5, 0, 0, 0), IsCancel = true };

            var inputPanel = new DockPanel { Margin = new Thickness(0, 5, 0, 0) };
            DockPanel.SetDock(closeButton, Dock.Right);
            inputPanel.Children.Add(closeButton);
            inputPanel.Children.Add(input);

            var layout = new DockPanel { Margin = new Thickness(5) };
            DockPanel.SetDock(inputPanel, Dock.Bottom);
            layout.Children.Add(inputPanel);
            layout.Children.Add(output);

            var window = new Window
            {
                Title = "Terminal",
                Width = 640,
                Height = 420,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Content = layout
            };
            if (owner != null)
            {
                new WindowInteropHelper(window).Owner = owner.Handle;
            }

            closeButton.Click += (sender, e) => window.Close();
            input.KeyDown += (sender, e) =>
            {
                if (e.Key != Key.Enter)
                {
                    return;
                }

                e.Handled = true;
                string line = input.Text;
                input.Clear();
                output.AppendText("> " + line + Environment.NewLine + ExecuteConsoleLine(session, serviceMode, line));
                output.ScrollToEnd();
            };
            window.Loaded += (sender, e) => input.Focus();

            window.ShowDialog();
        }

        /// <summary>
        /// Sends one typed line and returns the text that answers it, one line per result. An
        /// empty line sends nothing.
        /// </summary>
        internal static string ExecuteConsoleLine(RealtimeSession session, bool serviceMode, string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return "";
            }

            if (session == null || session.ycp == null || !session.ycp.SendStringCommand(words[0], words.ElementAtOrDefault(1), words.ElementAtOrDefault(2), words.ElementAtOrDefault(3)))
            {
                return Lang.Common_Error + ": not connected" + Environment.NewLine;
            }

            var text = new StringBuilder();
            YcpPacket packet;
            while ((packet = session.ycp.WaitForResultPacket(0, ConsoleCommandTimeoutMs)) != null)
            {
                text.Append(Lang.Common_Ok);
                if (serviceMode)
                {
                    text.Append(string.Format(CultureInfo.InvariantCulture, " [{0}]", packet.SubType));
                    text.Append(ReadDataBytes(packet.PacketData));
                }
                text.AppendLine();
            }

            // The results end with a timeout once all have been taken; any other error is the
            // instrument's answer to the command.
            if (session.ycp.LastError.IsError && (text.Length == 0 || session.ycp.LastError.Code != NoReplyErrorCode))
            {
                text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1}: {2}", Lang.Common_Error, session.ycp.LastError.Code, session.ycp.LastError.Message));
            }

            return text.ToString();
        }

        /// <summary>
        /// The data of a result as hexadecimal bytes, each preceded by a space.
        /// </summary>
        private static string ReadDataBytes(YcpBuffer data)
        {
            var text = new StringBuilder();
            try
            {
                while (true)
                {
                    text.Append(' ').Append(data.ReadByte().ToString("X2", CultureInfo.InvariantCulture));
                }
            }
            catch (EndOfStreamException)
            {
            }
            return text.ToString();
        }
    }
}
