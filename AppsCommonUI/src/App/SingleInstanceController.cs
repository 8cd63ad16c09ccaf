/*
 * Tells the first running instance of a program, per user, from later ones. The first instance
 * creates a named mutex and listens on a named pipe of the same name; a later instance finds the
 * mutex already there, writes its arguments into the pipe and is told it is not the first. The
 * first instance raises ArgumentsReceived with them on its listening thread. The name is made of
 * the application domain's name (the program file) and the user's name. The mutex is held for the
 * life of the process.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using AppsCommon.Logging;

namespace AppsCommon.UI.App
{
	public class SingleInstanceController
	{
		public delegate void ArgumentsReceivedDelegate(string[] args);

		/// <summary>
		/// Raised in the first instance, on a background thread, with the arguments of a later one
		/// </summary>
		public event ArgumentsReceivedDelegate ArgumentsReceived;

		public SingleInstanceController(string[] args)
		{
			this.name = "AppsCommon.SingleInstance." + AppDomain.CurrentDomain.FriendlyName + "." + Environment.UserName;

			bool createdNew;
			this.mutex = new Mutex(false, this.name, out createdNew);
			this.IsFirstInstance = createdNew;

			if (this.IsFirstInstance)
			{
				Thread listener = new Thread(Listen);
				listener.IsBackground = true;
				listener.Start();
			}
			else
			{
				SendArguments(args);
			}
		}

		public bool IsFirstInstance { get; private set; }

		private void SendArguments(string[] args)
		{
			using (NamedPipeClientStream client = new NamedPipeClientStream(".", this.name, PipeDirection.Out))
			{
				try
				{
					client.Connect(ConnectTimeoutMs);
				}
				catch (TimeoutException)
				{
					Log.LogWarning("The first instance did not take the arguments");
					return;
				}

				BinaryWriter writer = new BinaryWriter(client);
				writer.Write(args.Length);
				foreach (string arg in args)
				{
					writer.Write(arg);
				}

				writer.Flush();
			}
		}

		private void Listen()
		{
			while (true)
			{
				string[] args;

				using (NamedPipeServerStream server = new NamedPipeServerStream(this.name, PipeDirection.In, 1))
				{
					server.WaitForConnection();

					try
					{
						BinaryReader reader = new BinaryReader(server);
						args = new string[reader.ReadInt32()];
						for (int i = 0; i < args.Length; i++)
						{
							args[i] = reader.ReadString();
						}
					}
					catch (IOException e)
					{
						// A later instance that went away before it had written everything.
						Log.LogError(e, "Reading the arguments of a later instance failed");
						continue;
					}
				}

				ArgumentsReceivedDelegate handler = this.ArgumentsReceived;
				if (handler != null)
				{
					handler(args);
				}
			}
		}

		private const int ConnectTimeoutMs = 5000;

		private readonly string name;
		private readonly Mutex mutex;
	}
}
