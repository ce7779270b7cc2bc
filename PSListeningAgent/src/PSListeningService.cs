/*
 * Runs a Windows service whose single worker thread reads a listener port and protocol from the
 * registry, opens a TCP or HTTP remoting server channel, and publishes three singleton remote
 * object types. The service control callbacks reach that thread only through the two static
 * ManualResetEvents. OnStop sets the stop event and waits up to about five seconds before aborting
 * the thread, while pause and continue reset and set the pause event. Custom commands are routed
 * back into OnStop and OnStart. When the worker leaves its loop, it unregisters every registered
 * channel.
 */
using System;
using System.Data;
using System.ServiceProcess;
using System.Runtime.Remoting;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Services;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using vcdbaPSlib;

namespace PSListeningAgent
{
	/// <summary>
	/// Custom control codes for the service control manager start at 128, because lower codes are
	/// reserved for standard controls; the next two members take 129 and 130.
	/// </summary>
	public enum PSListeningServiceCustomCommands
	{
		StopWorker = 128,
		RestartWorker,
		CheckWorker
	}

	/// <summary>
	/// Values follow the Win32 SERVICE_* current-state constants.
	/// </summary>
	public enum State
	{
		SERVICE_STOPPED=0x00000001,
		SERVICE_START_PENDING=0x00000002,
		SERVICE_STOP_PENDING=0x00000003,
		SERVICE_RUNNING=0x00000004,
		SERVICE_CONTINUE_PENDING=0x00000005,
		SERVICE_PAUSE_PENDING=0x00000006,
		SERVICE_PAUSED=0x00000007
	}

	/// <summary>
	/// Sequential layout keeps the field order of the native SERVICE_STATUS structure, so it can be
	/// passed by reference to SetServiceStatus.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SERVICE_STATUS
	{
		public int serviceType;
		public int currentState;
		public int controlsAccepted;
		public int win32ExitCode;
		public int serviceSpecificExitCode;
		public int checkPoint;
		public int waitHint;
	};

	public class PSListeningService : System.ServiceProcess.ServiceBase
	{
		/// <summary>
		/// Both events start unsignaled and are shared with the worker thread. Their order in the
		/// worker's handle array (pause at 0, stop at 1) decides how the WaitAny result is read.
		/// </summary>
		private static ManualResetEvent pause		= new ManualResetEvent(false);
		private static ManualResetEvent stop			= new ManualResetEvent(false);

		[DllImport("ADVAPI32.DLL", EntryPoint="SetServiceStatus")]
		public static extern bool SetServiceStatus (IntPtr hServiceStatus,ref SERVICE_STATUS lpServiceStatus);
		private SERVICE_STATUS myServiceStatus;
		private Thread workerThread = null;

		/// <summary>
		/// Sets the name that ServiceBase.Run registers the service under, and enables the pause
		/// and continue callbacks.
		/// </summary>
		public PSListeningService()
		{
			this.CanPauseAndContinue=true;
			this.CanHandleSessionChangeEvent=false;
			this.ServiceName="ZENTETRA PS Agent";
		}

		// The main entry point for the process
		static void Main()
		{
			// Run blocks until the service stops, so the exiting message is logged only
			// afterwards; any exception from Run is logged rather than rethrown.
			try
			{
				Logger.Write("PSListeningService.Main - Service main method starting...");

				System.ServiceProcess.ServiceBase.Run(new PSListeningService());

				Logger.Write("PSListeningService.Main - Service main method exiting...");
			}
			catch(Exception e)
			{
				Logger.Write(e.ToString());
			}
		}

		private void InitializeComponent()
		{
			this.CanPauseAndContinue = true;
			this.CanShutdown=true;
			this.CanHandleSessionChangeEvent=false;
			this.ServiceName="ZENTETRA PS Agent";
		}
		
		protected override void OnStart(string[] args)
		{
			// if the thread is not up or it is stopped, start the thread
			if(workerThread == null || (workerThread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped))!=0)
			{
				// Resetting stop first matters: otherwise a new worker would see the signal left
				// by the last OnStop and leave its loop at once.
				stop.Reset();
				workerThread=new Thread(new ThreadStart(ServiceWorkerMethod));
				workerThread.Start();
			}
		}

		protected override void OnStop()
		{
			Logger.Write("Got a stop command...");

			// if the thread is running...
			if(workerThread!=null && workerThread.IsAlive)
			{
				Logger.Write("signaling stop...");

				// signal the stop event...
				stop.Set();
	
				// give it some time to catch water
				Thread.Sleep(1);

				// retry to stop it, but only up to 5 times
				int retry=5;
				// Polls once a second, so with retry at 5 the wait lasts at most about five
				// seconds.
				while(retry!=0 && workerThread.IsAlive)
				{		
					// waits 1 sec
					Thread.Sleep(1000);

					// decrement
					retry--;
				}
				
				// Zero means the thread was still alive at the start of every one of the five
				// waits, so it is aborted.
				if(retry==0)
				{
					Logger.Write("retry failed - aborting the thread");		
					// if it is still up, then issue an abort.
					workerThread.Abort();
				}
			}
			this.ExitCode=0;
		}
	
		/// <summary>
		/// Acts only on a live worker that is not in a Thread.Suspend state. Resetting pause
		/// unsignals index 0 of the worker's wait, and the callback then blocks for five seconds
		/// before returning.
		/// </summary>
		protected override void OnPause()
		{
			// if we are in running state...
			if(workerThread!=null &&
				workerThread.IsAlive &&
				(workerThread.ThreadState & (ThreadState.SuspendRequested | ThreadState.Suspended))==0)
			{
				// pause the job
				pause.Reset();

				// give it some time to catch water
				Thread.Sleep(5000);
			}
		}

		/// <summary>
		/// Setting pause wakes the worker's WaitAny with index 0; the worker logs this and goes
		/// back to waiting.
		/// </summary>
		protected override void OnContinue()
		{
			// if we are in suspended state...
			if(workerThread!=null  &&
				(workerThread.ThreadState & (ThreadState.SuspendRequested | ThreadState.Suspended))!=0)
			{
				// resume the job
				pause.Set();
			}			
		}

		/// <summary>
		/// StopWorker runs the full stop path with its timeout. RestartWorker calls OnStart, which
		/// launches a worker only if the old one is unstarted or finished. CheckWorker and unknown
		/// codes do nothing.
		/// </summary>
		protected override void OnCustomCommand(int command)
		{
			switch(command)
			{
				// stop the working thread...
				case (int)PSListeningServiceCustomCommands.StopWorker:
					//Force stop the thread
					OnStop();
					break;
				// restart the thread, if it is stopped or stop it and start it again.
				case (int)PSListeningServiceCustomCommands.RestartWorker:
					// OnStart does not read args, so null is accepted.
					OnStart(null);
					break;

				case (int)PSListeningServiceCustomCommands.CheckWorker:
					break;
			}			
		}

		public void ServiceWorkerMethod()
		{
			// Declared outside the try so that the cleanup after the catch can tell whether a
			// channel was created.
			TcpServerChannel tcpChannel = null;
			HttpServerChannel httpChannel = null;



			try
			{
				// The default holds unless the PROTOCOL key has a PortNo value; for example, a
				// stored "8080" is turned to a string and parsed to 8080. A non-numeric value
				// throws, the catch logs it, and no channel is opened.
				int listener_port = 9932;
				RegistryKey protocolKey=Registry.LocalMachine.OpenSubKey("SOFTWARE\\ZENTETRA\\VCDBA_SQL\\PROTOCOL");
				if (protocolKey != null)
				{
					listener_port = Int32.Parse(protocolKey.GetValue("PortNo", listener_port).ToString());
				}
				Logger.Write("Using Port: " + listener_port);
				IDictionary props = new Hashtable();
				props["port"] = listener_port;
				// With useIpAddress false, the TCP channel publishes the machine name instead of
				// an IP address in object URIs.
				props["useIpAddress"] = false;
				string listener_protocol = "tcp";
				Logger.Write("before from registry" + listener_protocol);
				if (protocolKey != null)
				{
					// When the key exists, its protocol value replaces the tcp default. A value
					// other than exactly "tcp" or "http" (case-sensitive) opens no channel, though
					// the object types below are still registered.
					listener_protocol = protocolKey.GetValue("protocol").ToString();
					Logger.Write("protocol from registry" + listener_protocol);

				}
				if (listener_protocol.Equals("tcp"))
				{
				    tcpChannel=new TcpServerChannel(props,null);
					ChannelServices.RegisterChannel(tcpChannel, false);
					Logger.Write("Tcp channel set up.");
				}
				else if (listener_protocol.Equals("http"))
				{
					// The HTTP channel receives only the port from the shared property table.
					props.Remove("useIpAddress");
					httpChannel = new HttpServerChannel(props,null);
					ChannelServices.RegisterChannel(httpChannel, false);
					Logger.Write("Http channel set up.");
				}
				TrackingServices.RegisterTrackingHandler(new TrackingHandler());
				// In Singleton mode, one server instance of each type answers every client call
				// under its URI.
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(SQLObject),"SQLObject",WellKnownObjectMode.Singleton);
				Logger.Write("SQL Object Exposed.");
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(RCObject),"RCObject",WellKnownObjectMode.Singleton);
				Logger.Write("RC Object Exposed.");
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(LocalObject),"LocalObject",WellKnownObjectMode.Singleton);
				Logger.Write("Local Object Exposed.");

				// this is the main loop of the thread
				// We listen for Stop signal or Pause signal
				int rc=-1;
				WaitHandle[] handles=
					{
						pause,
						stop
					};
				while(true)
				{
					Logger.Write("PSListeningService.WorkerThread - heartbeat cycle.");
					// Waits with no timeout, so the heartbeat is logged once per signal rather
					// than on a timer.
					rc=WaitHandle.WaitAny(handles);
					Logger.Write(rc==0?"Pause":"Stop event signaled");

					if(rc==1)
					{
						// stop event signaled, exit the thread
						break;
					}
					Logger.Write("Pause done - exiting the thread.");
				}

			}
			catch(Exception e)
			{
				Logger.Write(e.ToString());
			}
			// Runs only if this thread created a channel, and then unregisters every channel
			// registered in the process.
			if(tcpChannel != null || httpChannel != null)
			{
				foreach(IChannel channel in ChannelServices.RegisteredChannels)
				{
				ChannelServices.UnregisterChannel(channel);
				}
			}
		}
	}
}
