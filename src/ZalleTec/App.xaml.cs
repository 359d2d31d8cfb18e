/*
 * Entry point of the updater, choosing between an interactive window and a console command mode by
 * its arguments. With no arguments it shows InstallClientWindow and exits when the window closes.
 * With arguments it attaches to the parent console and handles help. Otherwise it needs saved
 * connection data and a successful host connection before dispatching /check or /update. Every
 * argument path after the help and configuration checks ends in the finally block, which
 * disconnects, detaches the console and shuts down with the computed exit code. Logging goes to a
 * per-user folder, or next to the executable when that folder cannot be written.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using MsiGen.Core;

using Worms.Tools.ExtensionMethods;

using NLog;
using NLog.Layouts;
using Worms.Tools.Logging;

using ZalleTec.Properties;

namespace ZalleTec
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		private const string HelpText = @"
ZalleTec.exe commands:
/help - this help screen
/check <product> - check to see if a newer version is available
/update <product> - automatically update to the latest available version";

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		static extern bool AttachConsole(int dwProcessId);
		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		static extern bool FreeConsole();

		public App()
		{
			InitializeComponent();
		}

		public void InitializeComponent()
		{
			DispatcherUnhandledException += OnUnhandledDispatcherException;
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

			ServicePointManager.Expect100Continue = false;
		}
		private static readonly Logger logger_ = LogManager.GetLogger("App");
		private static string logDirectoryPath_;
		
		public static string LogDirectoryPath
		{
			// Computed on first use and cached, so the writability probe runs once per process.
			get { return logDirectoryPath_ ?? (logDirectoryPath_ = GetLogDirPath()); }
		}
		
		protected override void OnStartup(StartupEventArgs e)
		{
			// Logging is configured before anything else, so failures later in startup are logged.
			ConfigureLogging_();
			base.OnStartup(e);

			var installClientCore = new InstallClientCore();
			var connectionData = new ConnectionData();
			
			if (e.Args.Length == 0)
			{
				var window = new InstallClientWindow(installClientCore, connectionData, null);
				window.ShowDialog();
				installClientCore.Disconnect();
				Shutdown(0);
				return;
			}

			// Minus one attaches to the parent process's console, so output from this windowed app
			// reaches the shell that launched it.
			AttachConsole(-1);
			
			if (e.Args[0].IsInCI("/?", "/help"))
			{
				Console.WriteLine(HelpText);
				
				FreeConsole();
				Shutdown(0);
				return;
			}
			if (connectionData.IsConnectionInformationMissing)
			{
				ExceptionWindow.Show(new Exception("Configuration not found. Please run the ZalleTec in interactive mode."));
				FreeConsole();
				Shutdown(1);
				return;
			}
			var returnCode = 0;
			try
			{
				// The product is taken only when exactly two arguments are given; otherwise it
				// stays null and the command methods throw, which the catch reports with exit code
				// -1.
				var product = e.Args.Length == 2 ? e.Args[1] : null;
				if (!installClientCore.ConnectToHost(connectionData))
				{
					logger_.Warn("Unable to connect to host. Please run the ZalleTec in interactive mode to check your settings.");
					returnCode = -1;
					// Returning inside try still runs finally, so the shutdown there uses -1.
					return;
				}

				// dispatch based on the command
				switch (e.Args[0])
				{
					case "/check":
						returnCode = CheckForUpdates_(installClientCore, product, connectionData.ClientId);
						break;
					case "/update":
						// The update path leaves the exit code at 0 unless it throws.
						RunUpdate_(installClientCore, product, connectionData);
						break;
					default:
						ExceptionWindow.Show(new Exception("Unrecognized argument. Use /help for more info."));
						returnCode = -1;
						return;
				}
			}
			catch (Exception ex)
			{
				ExceptionWindow.Show(ex);
				returnCode = -1;
			}
			finally
			{
				installClientCore.Disconnect();
				FreeConsole();
				Shutdown(returnCode);
			}
		}
		private int CheckForUpdates_(InstallClientCore installClientCore, string product, string clientId)
		{
			if (product.IsNullOrWhiteSpace())
				throw new ArgumentException("Product must be specified");

			InstallationSet availableSet = null;
			var currentVersion = installClientCore.GetInstalledVersion(product);
			
			installClientCore.LogToServer($"[{clientId}] " +
				$"Updater version: {Assembly.GetExecutingAssembly().GetName().Version}, " +
				$@"Installed {product} version: {currentVersion}, " +
				"Checking for updates");

			availableSet = installClientCore.GetLatestAvailableInstallSet(product);
			if (currentVersion.Equals(new Version(0, 0, 0, 0)))
				logger_.Warn("No installed version detected.");
			else
				logger_.Info("Currently installed version: " + currentVersion);
			
			var returnCode = 1;
			if (availableSet != null && availableSet.Version > currentVersion)
			{
				logger_.Info("Newer version is available: " + availableSet.Version);
			}
			else if (availableSet != null && availableSet.Version < currentVersion)
			{
				logger_.Info("Rollback version is available (your installed version should be reverted): " + availableSet.Version);
			}
			else
			{
				
				logger_.Info("No newer version is available");
				returnCode = 0;
			}

			return returnCode;
		}

		private void RunUpdate_(InstallClientCore installClientCore, string product, ConnectionData connectionData)
		{
			if (product.IsNullOrWhiteSpace())
				throw new ArgumentException("Product must be specified");
			
			InstallationSet availableSet = installClientCore.GetLatestAvailableInstallSet(product);
			Version currentVersion = installClientCore.GetInstalledVersion(product);

			// Version's == compares values, so an older available set also proceeds, acting as a
			// rollback.
			if (availableSet == null || availableSet.Version == currentVersion)
			{
				logger_.Info("Your installed version is up to date.");
				return;
			}
			
			logger_.Info($"Installing version {availableSet.Version}");
			
			installClientCore.LogToServer($"[{connectionData.ClientId}] " +
				$"Updater version: {Assembly.GetExecutingAssembly().GetName().Version}, " +
				$@"Installed {product} version: {currentVersion}, " +
				$"Auto updating to version {availableSet.Version}");

			var client = new InstallClientWindow(installClientCore, connectionData, product);
			client.ShowDialog();
		}

		private void ConfigureLogging_()
		{
			NLogController.ConfigureFileTarget("ZalleTec", LogDirectoryPath, null);
			NLogController.ConfigureConsoleTarget();
			NLogController.LogLevel = LogLevel.Debug;
		}
		private void OnUnhandledDispatcherException(
			object sender, 
			DispatcherUnhandledExceptionEventArgs e)
		{
			ExceptionWindow.Show(e.Exception);
			// Marking it handled keeps the dispatcher and the application running after the error
			// window.
			e.Handled = true;
		}
		private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// This handler only reports; unlike the dispatcher handler, it cannot mark the
			// exception as handled.
			ExceptionWindow.Show((Exception)e.ExceptionObject);
		}

		private static string GetLogDirPath()
		{
			var baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			var logPath = Path.Combine(baseFolder, "JALLERA", "ZalleTec");
			// The fallback executable directory is not probed.
			if (!IsPathWritable_(logPath))
				logPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			
			return logPath;
		}
		private static bool IsPathWritable_(string path)
		{
			try
			{
				if (!Directory.Exists(path))
					Directory.CreateDirectory(path);

				var filePath = Path.Combine(path, "timestamp.txt");
				if (!File.Exists(filePath))
				{
					// Disposing the created stream closes the file before its timestamp is set.
					using (File.Create(filePath)) {}
				}
				// Touching the file proves write access; any exception in the probe yields false.
				File.SetLastWriteTime(filePath, DateTime.Now);
				
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
