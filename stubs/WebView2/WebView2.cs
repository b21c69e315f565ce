// Stand-in for the Microsoft Edge WebView2 control, whose runtime exists only on Windows. It renders
// no page: it plays the page on the console. It prints "navigate <url>" and "message <json>" for each
// message posted to the page, and reads standard input one page call a line, such as
//   dashboard.exeFunctionAwesomium(21, "Alice", true)
// (the arguments as a JSON array), invokes the named host object's method on the UI thread as
// WebView2 does, and prints "result <json>" or "error <text>".
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString() =>
            "stand-in " + typeof(CoreWebView2Environment).Assembly.GetName().Version;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2
    {
        private static readonly Dictionary<string, (object Target, Control Owner)> HostObjects = new();
        private static readonly Regex CallPattern = new(@"^\s*(?<object>\w+)\.(?<method>\w+)\((?<args>.*)\)\s*;?\s*$");
        private static Thread? _reader;
        private readonly Control _owner;

        internal CoreWebView2(Control owner)
        {
            _owner = owner;
        }

        internal string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void AddHostObjectToScript(string name, object rawObject)
        {
            lock (HostObjects)
            {
                HostObjects[name] = (rawObject, _owner);
                if (_reader != null) return;
                _reader = new Thread(ReadCalls) { IsBackground = true, Name = "WebView2 page" };
                _reader.Start();
            }
        }

        public void Navigate(string uri)
        {
            Source = uri;
            Console.WriteLine("navigate " + uri);
            _owner.Invalidate();
            _owner.BeginInvoke(new Action(() =>
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs())));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.WriteLine("message " + webMessageAsJson);
        }

        private static void ReadCalls()
        {
            string? line;
            while ((line = ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                try
                {
                    Console.WriteLine("result " + JsonConvert.SerializeObject(Call(line)));
                }
                catch (Exception ex)
                {
                    while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                    Console.WriteLine("error " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Null at the end of the input, and when it cannot be read, as for a program that the updater
        /// restarted in the background of a terminal.
        /// </summary>
        private static string? ReadLine()
        {
            try
            {
                return Console.ReadLine();
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static object? Call(string line)
        {
            var match = CallPattern.Match(line);
            if (!match.Success) throw new FormatException("not a call: " + line);

            (object Target, Control Owner) host;
            lock (HostObjects)
            {
                if (!HostObjects.TryGetValue(match.Groups["object"].Value, out host))
                    throw new KeyNotFoundException("no host object " + match.Groups["object"].Value);
            }
            var method = host.Target.GetType().GetMethod(match.Groups["method"].Value)
                ?? throw new MissingMethodException(host.Target.GetType().Name, match.Groups["method"].Value);

            var given = JArray.Parse("[" + match.Groups["args"].Value + "]")
                .Select(token => token is JValue value ? value.Value : token.ToString(Formatting.None))
                .ToArray();
            var parameters = method.GetParameters();
            if (given.Length > parameters.Length) throw new TargetParameterCountException();
            var args = parameters.Select((p, i) => i < given.Length ? given[i] : p.DefaultValue).ToArray();

            return host.Owner.Invoke(new Func<object?>(() => method.Invoke(host.Target, args)));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString("WebView2 stand-in: " + (CoreWebView2?.Source ?? "no page"), Font, Brushes.Gray, 8, 8);
        }
    }
}
