/*
 * Hosts a Flash movie in a window and links it to up to four Wii remotes, each held as a native
 * struct in unmanaged memory. Form1_Shown allocates the remotes and connects them, and opening a
 * movie starts a background loop that sends them heartbeats. The movie sends requests either as
 * XML invoke calls through FlashCall or as FSCommand strings. Both handlers pick a remote by
 * command name, then read its buttons and acceleration or set its rumble and LEDs through fixed
 * byte offsets of the struct, and answer with an <object> XML fragment. Dispose turns each
 * remote's LEDs off and disconnects it.
 */
namespace wiiimouto
{
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;
	using System.Xml;

	unsafe public partial class Form1 : Form
	{
		/// <summary>
		/// Points to a struct allocated in Form1_Shown and is null until then. The helpers below
		/// read and write it by byte offset, so the cWiiMote layout has to match those offsets.
		/// </summary>
		private cWiiMote* wiimote1;

		private cWiiMote* wiimote2;

		private cWiiMote* wiimote3;

		private cWiiMote* wiimote4;

		/// <summary>
		/// Next device index to try. It is shared by every InitializeWiimote call, so each remote
		/// carries on from where the previous one stopped and no index is tried twice.
		/// </summary>
		private uint indexNum;

		/// <summary>
		/// True while fullscreen. buttonFullScreen_Click toggles it.
		/// </summary>
		private bool _bScreenMode;

		/// <summary>
		/// Startup folder, set in Form1_Load. Reload looks for EmptyMovie.swf here.
		/// </summary>
		private string currentPath;

		/// <summary>
		/// Movie last chosen in the dialog, which Reload loads again.
		/// </summary>
		private string swfPath;

		/// <summary>
		/// These three fields hold the window state, border style and client size saved on entering
		/// fullscreen and restored on leaving it.
		/// </summary>
		private FormWindowState prevFormState;

		private FormBorderStyle prevFormStyle;

		private Size prevFormSize;

		private AxShockwaveFlashObjects.AxShockwaveFlash axShockwaveFlash1;

		private System.ComponentModel.BackgroundWorker backgroundWorker1;

		private OpenFileDialog openFileDialog1;

		private Panel panel2;

		private Button buttonOpen;

		private Panel panel1;

		private Button buttonFullScreen;

		private Button buttonReload;

		private System.ComponentModel.Container components;

		public Form1()
		{
			// If InitializeComponent throws, the flag stays false and the finally block disposes
			// the half-built form before the exception reaches the caller.
			bool initialized = false;
			try
			{
				InitializeComponent();
				initialized = true;
			}
			finally
			{
				if (!initialized)
				{
					base.Dispose(true);
				}
			}
		}

		private void Cleanup()
		{
			// Every controller has its LEDs turned off and is disconnected here.
			if (this.wiimote1 != null)
			{
				// The four-flag overload skips the device write when all LEDs are already off.
				this.setWiimoteLEDs(wiimote1, false, false, false, false);
				WiimoteNative.Disconnect(wiimote1);
			}
			if (this.wiimote2 != null)
			{
				this.setWiimoteLEDs(wiimote2, false, false, false, false);
				WiimoteNative.Disconnect(wiimote2);
			}
			if (this.wiimote3 != null)
			{
				this.setWiimoteLEDs(wiimote3, false, false, false, false);
				WiimoteNative.Disconnect(wiimote3);
			}
			if (this.wiimote4 != null)
			{
				this.setWiimoteLEDs(wiimote4, false, false, false, false);
				WiimoteNative.Disconnect(wiimote4);
			}
			if (this.components != null)
			{
				this.components.Dispose();
			}
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager manager = new System.ComponentModel.ComponentResourceManager(typeof(global::wiiimouto.Form1));
			this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.axShockwaveFlash1 = new AxShockwaveFlashObjects.AxShockwaveFlash();
			this.panel2 = new System.Windows.Forms.Panel();
			this.buttonOpen = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.buttonFullScreen = new System.Windows.Forms.Button();
			this.buttonReload = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.axShockwaveFlash1)).BeginInit();
			this.panel2.SuspendLayout();
			this.panel1.SuspendLayout();
			base.SuspendLayout();
			this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
			this.openFileDialog1.DefaultExt = "swf";
			this.openFileDialog1.Filter = "Flashムービー|*.swf";
			this.openFileDialog1.InitialDirectory = ".";
			this.openFileDialog1.Title = "読み込むFlashムービーを選択";
			this.openFileDialog1.FileOk += new System.ComponentModel.CancelEventHandler(this.openFileDialog1_FileOk);
			this.axShockwaveFlash1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.axShockwaveFlash1.Enabled = true;
			this.axShockwaveFlash1.Location = new System.Drawing.Point(0, 0);
			this.axShockwaveFlash1.Margin = new System.Windows.Forms.Padding(0);
			this.axShockwaveFlash1.MinimumSize = new System.Drawing.Size(800, 600);
			this.axShockwaveFlash1.Name = "axShockwaveFlash1";
			this.axShockwaveFlash1.OcxState = ((System.Windows.Forms.AxHost.State)(manager.GetObject("axShockwaveFlash1.OcxState")));
			this.axShockwaveFlash1.Size = new System.Drawing.Size(800, 600);
			this.axShockwaveFlash1.TabIndex = 1;
			this.axShockwaveFlash1.FlashCall += new AxShockwaveFlashObjects._IShockwaveFlashEvents_FlashCallEventHandler(this.axShockwaveFlash1_FlashCall);
			this.axShockwaveFlash1.FSCommand += new AxShockwaveFlashObjects._IShockwaveFlashEvents_FSCommandEventHandler(this.axShockwaveFlash1_FSCommand);
			this.panel2.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.panel2.AutoSize = true;
			this.panel2.Controls.Add(this.axShockwaveFlash1);
			this.panel2.Location = new System.Drawing.Point(0, 26);
			this.panel2.Margin = new System.Windows.Forms.Padding(0);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(800, 559);
			this.panel2.TabIndex = 3;
			this.buttonOpen.Dock = System.Windows.Forms.DockStyle.Left;
			this.buttonOpen.Location = new System.Drawing.Point(0, 0);
			this.buttonOpen.Margin = new System.Windows.Forms.Padding(0);
			this.buttonOpen.Name = "buttonOpen";
			this.buttonOpen.Size = new System.Drawing.Size(80, 20);
			this.buttonOpen.TabIndex = 2;
			this.buttonOpen.Text = "Open";
			this.buttonOpen.UseVisualStyleBackColor = true;
			this.buttonOpen.Click += new System.EventHandler(this.buttonOpen_Click);
			this.panel1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.panel1.Controls.Add(this.buttonFullScreen);
			this.panel1.Controls.Add(this.buttonReload);
			this.panel1.Controls.Add(this.buttonOpen);
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Margin = new System.Windows.Forms.Padding(2);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(800, 20);
			this.panel1.TabIndex = 2;
			this.buttonFullScreen.Dock = System.Windows.Forms.DockStyle.Left;
			this.buttonFullScreen.Location = new System.Drawing.Point(160, 0);
			this.buttonFullScreen.Margin = new System.Windows.Forms.Padding(0);
			this.buttonFullScreen.Name = "buttonFullScreen";
			this.buttonFullScreen.Size = new System.Drawing.Size(80, 20);
			this.buttonFullScreen.TabIndex = 8;
			this.buttonFullScreen.Text = "FullScreen";
			this.buttonFullScreen.UseVisualStyleBackColor = true;
			this.buttonFullScreen.Click += new System.EventHandler(this.buttonFullScreen_Click);
			this.buttonReload.Dock = System.Windows.Forms.DockStyle.Left;
			this.buttonReload.Location = new System.Drawing.Point(80, 0);
			this.buttonReload.Margin = new System.Windows.Forms.Padding(0);
			this.buttonReload.Name = "buttonReload";
			this.buttonReload.Size = new System.Drawing.Size(80, 20);
			this.buttonReload.TabIndex = 7;
			this.buttonReload.Text = "Reload";
			this.buttonReload.UseVisualStyleBackColor = true;
			this.buttonReload.Click += new System.EventHandler(this.buttonReload_Click);
			base.ClientSize = new System.Drawing.Size(800, 585);
			base.Controls.Add(this.panel2);
			base.Controls.Add(this.panel1);
			base.Icon = (System.Drawing.Icon)(manager.GetObject("$this.Icon"));
			base.KeyPreview = true;
			base.Name = "Form1";
			this.Text = "Wiiいもうと";
			base.Load += new System.EventHandler(this.Form1_Load);
			base.Shown += new System.EventHandler(this.Form1_Shown);
			base.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.Form1_KeyPress);
			((System.ComponentModel.ISupportInitialize)(this.axShockwaveFlash1)).EndInit();
			this.panel2.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			base.ResumeLayout(false);
			base.PerformLayout();
		}

		private void InitializeFlash(string swfPath)
		{
			// Setting Movie loads the file into the control, and Play then starts it.
			this.axShockwaveFlash1.Movie = swfPath;
			this.axShockwaveFlash1.Play();
		}

		private 
			unsafe bool InitializeWiimote(cWiiMote* targetWiimote)
		{
			// Indices 0 to 11 are tried. Example: remote 1 connects at 0, leaving indexNum at 1,
			// so remote 2 starts at 1. A failed index is used up and never retried. Once 12 is
			// reached, every later call returns false at once.
			while (this.indexNum < 12)
			{
				uint num = this.indexNum++;
				// StartDataStream runs only after a successful connect. A device that connects but
				// won't stream still counts as a miss, and the loop moves on.
				if (WiimoteNative.ConnectToDevice(targetWiimote, (int)num) && WiimoteNative.StartDataStream(targetWiimote))
				{
					return true;
				}
			}
			return false;
		}

		private 
			unsafe void axShockwaveFlash1_FlashCall(object sender, AxShockwaveFlashObjects._IShockwaveFlashEvents_FlashCallEvent e)
		{
			string text;
			System.Xml.XPath.XPathNavigator arguments;
			System.Xml.XmlDocument document = new System.Xml.XmlDocument();
			document.XmlResolver = null;
			document.LoadXml(e.request);
			System.Xml.XPath.XPathNavigator root = document.CreateNavigator();
			root.MoveToRoot();
			string name = root.SelectSingleNode("/invoke").GetAttribute("name", "");
			arguments = root.SelectSingleNode("/invoke/arguments");
			// The navigator now sits on the first argument element, and its element name is
			// compared with "true", so <true/> means on and anything else means off. With no
			// arguments the move fails, the navigator stays on <arguments>, and the value reads
			// false.
			arguments.MoveToFirstChild();
			text = "<object>";
			if (name == "exit")
			{
				// The empty <object></object> is still returned below after Exit is requested.
				System.Windows.Forms.Application.Exit();
			}
			else if (name == "getWiimoteAllValue" || name == "getWiimote1Value")
			{
				text += this.getWiimoteValue(wiimote1);
			}
			else if (name == "getWiimote2Value")
			{
				text += this.getWiimoteValue(wiimote2);
			}
			else if (name == "getWiimote3Value")
			{
				text += this.getWiimoteValue(wiimote3);
			}
			else if (name == "getWiimote4Value")
			{
				text += this.getWiimoteValue(wiimote4);
			}
			else if (name == "setWiimoteVibration" || name == "setWiimote1Vibration")
			{
				text += this.setWiimoteVibration(wiimote1, arguments.Name == "true");
			}
			else if (name == "setWiimote2Vibration")
			{
				text += this.setWiimoteVibration(wiimote2, arguments.Name == "true");
			}
			else if (name == "setWiimote3Vibration")
			{
				text += this.setWiimoteVibration(wiimote3, arguments.Name == "true");
			}
			else if (name == "setWiimote4Vibration")
			{
				text += this.setWiimoteVibration(wiimote4, arguments.Name == "true");
			}
			else if (name == "setWiimote1LEDs")
			{
				text += this.setWiimoteLEDs(wiimote1, arguments);
			}
			else if (name == "setWiimote2LEDs")
			{
				text += this.setWiimoteLEDs(wiimote2, arguments);
			}
			else if (name == "setWiimote3LEDs")
			{
				text += this.setWiimoteLEDs(wiimote3, arguments);
			}
			else if (name == "setWiimote4LEDs")
			{
				text += this.setWiimoteLEDs(wiimote4, arguments);
			}
			text += "</object>";
			this.axShockwaveFlash1.SetReturnValue(text);
		}

		/// <summary>
		/// Takes the same names as FlashCall, but the arguments come as plain text. The reply can't
		/// be returned, so it goes into _level0 variables: remote 1 commands fill both
		/// wiimote.value and wiimote1.value, and the others fill only wiimoteN.value. Exit and
		/// unknown commands set nothing.
		/// </summary>
		private 
			unsafe void axShockwaveFlash1_FSCommand(object sender, AxShockwaveFlashObjects._IShockwaveFlashEvents_FSCommandEvent e)
		{
			string text;
			string command = e.command;
			string args = e.args;
			text = "<object>";
			if (command == "exit")
			{
				System.Windows.Forms.Application.Exit();
			}
			else if (command == "getWiimoteAllValue" || command == "getWiimote1Value")
			{
				text += this.getWiimoteValue(wiimote1);
			}
			else if (command == "getWiimote2Value")
			{
				text += this.getWiimoteValue(wiimote2);
			}
			else if (command == "getWiimote3Value")
			{
				text += this.getWiimoteValue(wiimote3);
			}
			else if (command == "getWiimote4Value")
			{
				text += this.getWiimoteValue(wiimote4);
			}
			else if (command == "setWiimoteVibration" || command == "setWiimote1Vibration")
			{
				// Only the exact text "true" turns rumble on.
				text += this.setWiimoteVibration(wiimote1, args == "true");
			}
			else if (command == "setWiimote2Vibration")
			{
				text += this.setWiimoteVibration(wiimote2, args == "true");
			}
			else if (command == "setWiimote3Vibration")
			{
				text += this.setWiimoteVibration(wiimote3, args == "true");
			}
			else if (command == "setWiimote4Vibration")
			{
				text += this.setWiimoteVibration(wiimote4, args == "true");
			}
			else if (command == "setWiimote1LEDs")
			{
				text += this.setWiimoteLEDs(wiimote1, args);
			}
			else if (command == "setWiimote2LEDs")
			{
				text += this.setWiimoteLEDs(wiimote2, args);
			}
			else if (command == "setWiimote3LEDs")
			{
				text += this.setWiimoteLEDs(wiimote3, args);
			}
			else if (command == "setWiimote4LEDs")
			{
				text += this.setWiimoteLEDs(wiimote4, args);
			}
			text += "</object>";
			if (command == "getWiimoteAllValue" || command == "getWiimote1Value")
			{
				this.axShockwaveFlash1.SetVariable("_level0.wiimote.value", text);
				this.axShockwaveFlash1.SetVariable("_level0.wiimote1.value", text);
			}
			else if (command == "getWiimote2Value")
			{
				this.axShockwaveFlash1.SetVariable("_level0.wiimote2.value", text);
			}
			else if (command == "getWiimote3Value")
			{
				this.axShockwaveFlash1.SetVariable("_level0.wiimote3.value", text);
			}
			else if (command == "getWiimote4Value")
			{
				this.axShockwaveFlash1.SetVariable("_level0.wiimote4.value", text);
			}
			else if (command == "setWiimoteVibration" || command == "setWiimote1Vibration")
			{
				this.axShockwaveFlash1.SetVariable("_level0.wiimote.value", text);
				this.axShockwaveFlash1.SetVariable("_level0.wiimote1.value", text);
			}
			else if (command == "setWiimote2Vibration")
			{
				this.axShockwaveFlash1.SetVariable("_level0.wiimote2.value", text);
			}
			else if (command == "setWiimote3Vibration")
			{
				this.axShockwaveFlash1.SetVariable("_level0.wiimote3.value", text);
			}
			else if (command == "setWiimote4Vibration")
			{
				this.axShockwaveFlash1.SetVariable("_level0.wiimote4.value", text);
			}
			else if (command == "setWiimote1LEDs")
			{
				this.axShockwaveFlash1.SetVariable("_level0.wiimote.value", text);
				this.axShockwaveFlash1.SetVariable("_level0.wiimote1.value", text);
			}
			else if (command == "setWiimote2LEDs")
			{
				this.axShockwaveFlash1.SetVariable("_level0.wiimote2.value", text);
			}
			else if (command == "setWiimote3LEDs")
			{
				this.axShockwaveFlash1.SetVariable("_level0.wiimote3.value", text);
			}
			else if (command == "setWiimote4LEDs")
			{
				this.axShockwaveFlash1.SetVariable("_level0.wiimote4.value", text);
			}
		}

		/// <summary>
		/// Runs on the worker thread and never returns. Each pass calls HeartBeat with 1 for every
		/// remote whose byte 116 is set, with no pause between passes.
		/// </summary>
		private 
			unsafe void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			while (true)
			{
				if (*(bool*)((long)this.wiimote1 + 116L))
				{
					WiimoteNative.HeartBeat(this.wiimote1, 1);
				}
				if (*(bool*)((long)this.wiimote2 + 116L))
				{
					WiimoteNative.HeartBeat(this.wiimote2, 1);
				}
				if (*(bool*)((long)this.wiimote3 + 116L))
				{
					WiimoteNative.HeartBeat(this.wiimote3, 1);
				}
				if (*(bool*)((long)this.wiimote4 + 116L))
				{
					WiimoteNative.HeartBeat(this.wiimote4, 1);
				}
			}
		}

		private 
			void openFileDialog1_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// DoWork never ends, so IsBusy stays true after the first start and later opens only
			// load the movie.
			if (!this.backgroundWorker1.IsBusy)
			{
				this.backgroundWorker1.RunWorkerAsync();
			}
			this.swfPath = this.openFileDialog1.FileName;
			this.InitializeFlash(this.swfPath);
		}

		private 
			void buttonOpen_Click(object sender, System.EventArgs e)
		{
			// Loading happens in openFileDialog1_FileOk, which runs only when a file is accepted.
			this.openFileDialog1.ShowDialog();
		}

		private 
			void buttonFullScreen_Click(object sender, System.EventArgs e)
		{
			if (!this._bScreenMode)
			{
				// State and style are saved before they change so the else branch can restore
				// them.
				this.prevFormState = base.WindowState;
				this.prevFormStyle = base.FormBorderStyle;
				// The form passes through Normal so that the Maximized set below, after the border
				// is removed, is a real change of state.
				if (base.WindowState == FormWindowState.Maximized)
				{
					base.WindowState = FormWindowState.Normal;
				}
				this.panel2.Dock = DockStyle.Fill;
				// The size is captured after panel2 fills the form but before the border is
				// removed.
				this.prevFormSize = base.ClientSize;
				base.FormBorderStyle = FormBorderStyle.None;
				base.WindowState = FormWindowState.Maximized;
				this.buttonFullScreen.Text = "NomalScreen";
				this._bScreenMode = true;
			}
			else
			{
				// On leaving fullscreen, the client size is restored first, and a formerly
				// maximized form passes through Normal before its saved style and state are
				// reapplied.
				base.ClientSize = this.prevFormSize;
				if (this.prevFormState == FormWindowState.Maximized)
				{
					base.WindowState = FormWindowState.Normal;
				}
				this.panel2.Dock = DockStyle.None;
				base.FormBorderStyle = this.prevFormStyle;
				base.WindowState = this.prevFormState;
				this.buttonFullScreen.Text = "FullScreen";
				this._bScreenMode = false;
			}
		}

		private 
			void Form1_Load(object sender, System.EventArgs e)
		{
			// buttonReload_Click uses this folder.
			this.currentPath = System.Windows.Forms.Application.StartupPath;
			this._bScreenMode = false;
			this.prevFormState = base.WindowState;
			this.prevFormStyle = base.FormBorderStyle;
			this.prevFormSize = base.Size;
		}

		private 
			unsafe void Form1_Shown(object sender, System.EventArgs e)
		{
			// All four remotes are zeroed native structs before any of them connects, since the
			// heartbeat worker reads byte 116 of each. Remote 1 claims the first device found.
			this.wiimote1 = (cWiiMote*)Marshal.AllocHGlobal(sizeof(cWiiMote));
			*this.wiimote1 = new cWiiMote();
			this.wiimote2 = (cWiiMote*)Marshal.AllocHGlobal(sizeof(cWiiMote));
			*this.wiimote2 = new cWiiMote();
			this.wiimote3 = (cWiiMote*)Marshal.AllocHGlobal(sizeof(cWiiMote));
			*this.wiimote3 = new cWiiMote();
			this.wiimote4 = (cWiiMote*)Marshal.AllocHGlobal(sizeof(cWiiMote));
			*this.wiimote4 = new cWiiMote();
			// Each call resumes from indexNum, so the remotes take connected devices in order. A
			// remote whose call returns false keeps its zeroed struct.
			this.InitializeWiimote(this.wiimote1);
			this.InitializeWiimote(this.wiimote2);
			this.InitializeWiimote(this.wiimote3);
			this.InitializeWiimote(this.wiimote4);
		}

		private 
			void Form1_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			if (e.KeyChar == '\u001b')
			{
				this.buttonFullScreen_Click(sender, e);
			}
		}

		private 
			void buttonReload_Click(object sender, System.EventArgs e)
		{
			// Loading EmptyMovie.swf in between makes the second assignment a real change of
			// Movie, so the chosen file is loaded afresh.
			this.InitializeFlash(this.currentPath + "\\EmptyMovie.swf");
			this.InitializeFlash(this.swfPath);
		}

		private 
			unsafe string getWiimoteValue(cWiiMote* targetWiimote)
		{
			// Bytes 0 to 10 hold the buttons A, B, 1, 2, +, -, HOME, up, down, left and right, in
			// order; bytes 12, 16 and 20 hold the acceleration x, y and z in g, as floats.
			string[] buttons = new string[] { "a", "b", "one", "two", "plus", "minus", "home", "up", "down", "left", "right" };
			string text = "";
			for (int i = 0; i < buttons.Length; i++)
			{
				// bool.ToString yields "True" or "False", and lowering it gives <true/> or
				// <false/>. Example: A held gives <property id="a"><true/></property>.
				text += "<property id=\"" + buttons[i] + "\"><" + (*(bool*)((long)targetWiimote+i)).ToString().ToLower() + "/></property>";
			}
			string[] axes = new string[] { "x", "y", "z" };
			for (int i = 0; i < axes.Length; i++)
			{
				// Invariant culture keeps '.' as the decimal point in every locale, so the value
				// is 0.5, never "0,5".
				text += "<property id=\"" + axes[i] + "\"><number>" + (*(float*)((long)targetWiimote+12+4*i)).ToString(System.Globalization.CultureInfo.InvariantCulture) + "</number></property>";
			}
			return text;
		}

		private 
			unsafe string setWiimoteVibration(cWiiMote* targetWiimote, bool value)
		{
			// Starts true so an unchanged state reports success without calling the device.
			bool result = true;
			
			// Byte 76 of the native struct holds the rumble state. UpdateOutputs is sent only when
			// the requested state differs, so repeated identical requests cost no device traffic
			// and report true. A failed update puts the old state back, so a repeat is sent again.
			if (*(bool*)((long)targetWiimote+76) != value)
			{
				*(bool*)((long)targetWiimote+76) = value;
				result = WiimoteNative.UpdateOutputs(targetWiimote);
				if (!result)
				{
					*(bool*)((long)targetWiimote+76) = !value;
				}
			}
			
			// Returns e.g. <property id="result"><true/></property>, which the handlers wrap in
			// <object>.
			return "<property id=\"result\"><" + result.ToString().ToLower() + "/></property>";
		}

		private 
			unsafe string setWiimoteLEDs(cWiiMote* targetWiimote, bool led1, bool led2, bool led3, bool led4)
		{
			bool result;
			// Bytes 77 to 80 hold the four LED states, in order. Nothing is written to the device
			// when all four already match, and the result is then true. A failed update puts the
			// old states of bytes 77 to 80 back.
			if (*(bool*)((long)targetWiimote+77) == led1 && *(bool*)((long)targetWiimote+78) == led2 && *(bool*)((long)targetWiimote+79) == led3 && *(bool*)((long)targetWiimote+80) == led4)
			{
				result = true;
			}
			else
			{
				// One int read at 77 spans bytes 77 to 80, capturing all four LED flags together
				// so a single write can restore them.
				int leds = *(int*)((long)targetWiimote+77);
				*(bool*)((long)targetWiimote+77) = led1;
				*(bool*)((long)targetWiimote+78) = led2;
				*(bool*)((long)targetWiimote+79) = led3;
				*(bool*)((long)targetWiimote+80) = led4;
				result = WiimoteNative.UpdateOutputs(targetWiimote);
				if (!result)
				{
					*(int*)((long)targetWiimote+77) = leds;
				}
			}
			
			return "<property id=\"result\"><" + result.ToString().ToLower() + "/></property>";
		}

		private 
			unsafe string setWiimoteLEDs(cWiiMote* targetWiimote, string parameter)
		{
			bool led1 = false;
			bool led2 = false;
			bool led3 = false;
			bool led4 = false;
			
			// Needs exactly four space-separated tokens. "true false false true" lights LEDs 1 and
			// 4. Any other count, such as "true false", leaves all four false and turns every LED
			// off.
			string[] tokens = parameter.Split(' ');
			if (tokens.Length == 4)
			{
				led1 = (tokens[0] == "true");
				led2 = (tokens[1] == "true");
				led3 = (tokens[2] == "true");
				led4 = (tokens[3] == "true");
			}
			
			return this.setWiimoteLEDs(targetWiimote, led1, led2, led3, led4);
		}

		private 
			unsafe string setWiimoteLEDs(cWiiMote* targetWiimote, System.Xml.XPath.XPathNavigator parameter)
		{
			bool led1 = false;
			bool led2 = false;
			bool led3 = false;
			bool led4 = false;
			
			// Walks the argument siblings, leaving the caller's navigator on the last one.
			// MoveToNext stays put when no sibling is left, so a short list repeats its last
			// value: <true/><false/> gives LED 1 on and LEDs 2 to 4 off.
			led1 =  (parameter.Name == "true");
			parameter.MoveToNext();
			led2 =  (parameter.Name == "true");
			parameter.MoveToNext();
			led3 =  (parameter.Name == "true");
			parameter.MoveToNext();
			led4 =  (parameter.Name == "true");
			
			return this.setWiimoteLEDs(targetWiimote, led1, led2, led3, led4);
		}

		/// <summary>
		/// Only the disposing path runs Cleanup. The finally block still disposes the base form if
		/// Cleanup throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{

			if (disposing)
			{
				try
				{
					this.Cleanup();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}
	}
}
