// Stand-in for the Flash Player ActiveX control: Flash Player can't run here, and Mono has no
// ActiveX. It loads the movie file and keeps the movie's variables; MovieCall and MovieFSCommand
// play the movie's part, raising FlashCall and FSCommand as a movie's ExternalInterface.call and
// fscommand would.
namespace AxShockwaveFlashObjects
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.IO;
	using System.Text;
	using System.Windows.Forms;

	public delegate void _IShockwaveFlashEvents_FlashCallEventHandler(object sender, _IShockwaveFlashEvents_FlashCallEvent e);

	public delegate void _IShockwaveFlashEvents_FSCommandEventHandler(object sender, _IShockwaveFlashEvents_FSCommandEvent e);

	public class _IShockwaveFlashEvents_FlashCallEvent
	{
		public string request;

		public _IShockwaveFlashEvents_FlashCallEvent(string request)
		{
			this.request = request;
		}
	}

	public class _IShockwaveFlashEvents_FSCommandEvent
	{
		public string command;

		public string args;

		public _IShockwaveFlashEvents_FSCommandEvent(string command, string args)
		{
			this.command = command;
			this.args = args;
		}
	}

	public class AxShockwaveFlash : Control, ISupportInitialize
	{
		private readonly Dictionary<string, string> variables = new Dictionary<string, string>();

		private string returnValue;

		public event _IShockwaveFlashEvents_FlashCallEventHandler FlashCall;

		public event _IShockwaveFlashEvents_FSCommandEventHandler FSCommand;

		public AxHost.State OcxState { get; set; }

		public string Movie { get; set; }

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		public void Play()
		{
			// A movie file starts with FWS, CWS or ZWS (plain, zlib or LZMA compressed).
			byte[] data = null;
			try
			{
				data = File.ReadAllBytes(this.Movie);
			}
			catch (Exception)
			{
			}
			string signature = data != null && data.Length >= 8 ? Encoding.ASCII.GetString(data, 0, 3) : "";
			Console.WriteLine((signature == "FWS" || signature == "CWS" || signature == "ZWS" ? "playing " : "cannot load ") + this.Movie);
		}

		public void SetReturnValue(string returnValue)
		{
			this.returnValue = returnValue;
		}

		public void SetVariable(string name, string value)
		{
			this.variables[name] = value;
		}

		public string GetVariable(string name)
		{
			string value;
			return this.variables.TryGetValue(name, out value) ? value : null;
		}

		// The movie's ExternalInterface.call: raises FlashCall and returns what the host answered.
		public string MovieCall(string request)
		{
			this.returnValue = null;
			if (this.FlashCall != null)
			{
				this.FlashCall(this, new _IShockwaveFlashEvents_FlashCallEvent(request));
			}
			return this.returnValue;
		}

		// The movie's fscommand(command, args): raises FSCommand; the host answers in variables.
		public void MovieFSCommand(string command, string args)
		{
			if (this.FSCommand != null)
			{
				this.FSCommand(this, new _IShockwaveFlashEvents_FSCommandEvent(command, args));
			}
		}
	}
}
