/*
 * Windows service host that, on start, starts telemetry with its settings key, submits a start
 * event and then starts the background services, which are built in the constructor; stopping
 * disposes them. Telemetry starts first because mount tracking submits telemetry events.
 */
using System.ComponentModel;
using System.ServiceProcess;
using AppTelemetry;
using MacDriveService.Library;
using Microsoft.Win32;

namespace MacDriveService
{
	public class Service : ServiceBase
	{
		private readonly BackgroundServices _backgroundServices;
		private System.ComponentModel.IContainer components;

		public Service()
		{
			InitializeComponent();

			_backgroundServices = new BackgroundServices();
		}

		protected override void OnStart(string[] args)
		{
			base.OnStart(args);

			// OpenSubKey returns null when the telemetry settings key is absent, and that null is
			// passed on.
			Telemetry.Start(MacDriveTelemetry.Constants.AppID, Registry.LocalMachine.OpenSubKey(MacDriveTelemetry.Constants.SettingsRegistryPath));
			Telemetry.Event("Service started").Submit();

			_backgroundServices.Start();
		}

		protected override void OnStop()
		{
			_backgroundServices.Dispose();

			base.OnStop();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			ServiceName = "Service1";
		}
	}
}
