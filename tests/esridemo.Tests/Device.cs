using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows;
using ESRI.ArcGIS.Client;
using Microsoft.Phone.Shell;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace esridemo.Tests
{
    /// <summary>Drives the app as the phone does, with the Emulator's commands, against the replacement server,
    /// which it starts once in this process unless one already answers.</summary>
    public static class Device
    {
        public const string StoreLayerUrl = "http://localhost:8399/ArcGIS/rest/services/Business/MapServer/0";
        private static StringWriter _output;

        static Device()
        {
            if (!Answers())
            {
                new Thread(() => Assembly.Load("ArcGISServer").EntryPoint.Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();
                for (int i = 0; i < 100 && !Answers(); i++)
                    Thread.Sleep(100);
            }
        }

        private static bool Answers()
        {
            try
            {
                return new HttpClient().GetStringAsync(StoreLayerUrl + "/query?where=1=1&f=json").Result.Contains("features");
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        public static string Output { get { return _output.ToString(); } }

        public static App App { get { return Application.Current as App; } }

        public static Map Map { get { return Emulator.Phone.Map; } }

        public static GraphicsLayer Stores { get { return Map.Layers["BusinessLayer"] as GraphicsLayer; } }

        /// <summary>Starts the app and runs it until the splash has closed; setup runs once App exists, before
        /// its UI thread first runs.</summary>
        public static void Start(Action<App> setup = null)
        {
            _output = new StringWriter();
            Console.SetOut(_output);
            PhoneHost.Start(() =>
            {
                var app = new App();
                setup?.Invoke(app);
                return app;
            }, "/MainPage.xaml");
            for (int i = 0; i < 40 && !(Emulator.Phone.Page?.ApplicationBar.IsVisible ?? false); i++)
                PhoneHost.Pump(250);
        }

        /// <summary>Runs Emulator commands, one a line; answers are the lines that OK/Cancel messages read.</summary>
        public static string Do(string commands, string answers = "")
        {
            Console.SetIn(new StringReader(answers));
            foreach (string command in commands.Split('\n').Select(c => c.Trim()).Where(c => c.Length > 0))
            {
                Emulator.Phone.Execute(command);
                PhoneHost.Pump(100);
            }
            return Output;
        }

        public static string Screen()
        {
            return Emulator.Phone.Screen();
        }
    }
}
