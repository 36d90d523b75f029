namespace wiiimouto.Tests
{
	using System;
	using System.ComponentModel;
	using System.IO;
	using System.Reflection;
	using System.Reflection.Emit;
	using System.Windows.Forms;
	using AxShockwaveFlashObjects;
	using Xunit;

	// Each test runs Form1 as Program does: built, shown, with Shown run; the movie's part is
	// played through the Flash stand-in. Two remotes are found unless a test says otherwise.
	public unsafe class Form1Tests : IDisposable
	{
		/// <summary>
		/// These are the exact answers a setter call returns on success and on failure, compared as
		/// whole strings.
		/// </summary>
		private const string True = "<object><property id=\"result\"><true/></property></object>";

		private const string False = "<object><property id=\"result\"><false/></property></object>";

		private readonly StringWriter output = new StringWriter();

		/// <summary>
		/// Field initializers run before the constructor body, so this holds the console writer
		/// from before the redirect below.
		/// </summary>
		private readonly TextWriter previousOut = Console.Out;

		public Form1Tests()
		{
			// The variable is process-wide and is read at each connect, so resetting it here
			// undoes a test that set four remotes.
			Environment.SetEnvironmentVariable("WIIMOTE_REMOTES", "2");
			Console.SetOut(this.output);
		}

		public void Dispose()
		{
			// Without this, later tests and the runner would keep writing into this instance's
			// writer.
			Console.SetOut(this.previousOut);
		}

		private static Form1 Start()
		{
			Form1 form = new Form1();
			form.Show();
			// Processing pending messages here lets the form's Shown handling run before any test
			// looks at the form.
			Application.DoEvents();
			return form;
		}

		private static object Field(Form1 form, string name)
		{
			// Only private instance fields are found; a wrong name gives a null FieldInfo and so a
			// NullReferenceException.
			return typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private static cWiiMote* Remote(Form1 form, int number)
		{
			// Mono boxes a pointer field's value wrongly, so the field is read by IL of its own.
			DynamicMethod read = new DynamicMethod("read", typeof(IntPtr), new Type[] { typeof(Form1) }, typeof(Form1), true);
			// The method is attached to Form1 with visibility checks skipped, so it may load the
			// private field.
			ILGenerator il = read.GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);
			// For example, number 2 reads the field wiimote2.
			il.Emit(OpCodes.Ldfld, typeof(Form1).GetField("wiimote" + number, BindingFlags.NonPublic | BindingFlags.Instance));
			il.Emit(OpCodes.Ret);
			// Writes through the returned pointer are seen by the form's later answers.
			return (cWiiMote*)(IntPtr)read.Invoke(null, new object[] { form });
		}

		private static AxShockwaveFlash Player(Form1 form)
		{
			return (AxShockwaveFlash)Field(form, "axShockwaveFlash1");
		}

		private static string Invoke(Form1 form, string name, string arguments)
		{
			return Player(form).MovieCall("<invoke name=\"" + name + "\" returntype=\"xml\"><arguments>" + arguments + "</arguments></invoke>");
		}

		private static string OpenMovie(Form1 form)
		{
			string path = Path.Combine(Path.GetTempPath(), "wiiimouto-test.swf");
			// Copying to a different path lets the Reload test tell the chosen movie from the
			// shipped one in the output.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EmptyMovie.swf"), path, true);
			OpenFileDialog dialog = (OpenFileDialog)Field(form, "openFileDialog1");
			dialog.FileName = path;
			// Calling OnFileOk raises FileOk as if the user had confirmed the dialog, without
			// showing it.
			typeof(FileDialog).GetMethod("OnFileOk", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { new CancelEventArgs() });
			return path;
		}

		[Fact]
		public void StartShowsTheButtonsAndConnectsTheRemotesFound()
		{
			Form1 form = Start();

			Assert.Equal("Open", ((Button)Field(form, "buttonOpen")).Text);
			Assert.Equal("Reload", ((Button)Field(form, "buttonReload")).Text);
			Assert.Equal("FullScreen", ((Button)Field(form, "buttonFullScreen")).Text);
			// With two remotes found, only remotes 1 and 2 accept LEDs.
			Assert.Equal(True, Invoke(form, "setWiimote1LEDs", "<true/><false/><false/><false/>"));
			Assert.Equal(True, Invoke(form, "setWiimote2LEDs", "<false/><true/><false/><false/>"));
			Assert.Equal(False, Invoke(form, "setWiimote3LEDs", "<false/><false/><true/><false/>"));
			Assert.Equal(False, Invoke(form, "setWiimote4LEDs", "<false/><false/><false/><true/>"));
			Assert.Contains("remote 1: LEDs on off off off, rumble off", this.output.ToString());
			Assert.Contains("remote 2: LEDs off on off off, rumble off", this.output.ToString());
			form.Dispose();
		}

		[Fact]
		public void OpenPlaysTheChosenMovieAndStartsTheHeartbeat()
		{
			// The form stays open: its worker never ends, and a connected remote keeps it waiting.
			Form1 form = Start();

			string path = OpenMovie(form);

			Assert.Contains("playing " + path, this.output.ToString());
			Assert.True(((BackgroundWorker)Field(form, "backgroundWorker1")).IsBusy);
		}

		[Fact]
		public void ReloadPlaysTheEmptyMovieThenTheChosenOne()
		{
			Form1 form = Start();
			string path = OpenMovie(form);

			((Button)Field(form, "buttonReload")).PerformClick();

			// Under the test runner the program's folder is the runner's: the empty movie that ships
			// stands beside wiiimouto.exe, and is played from there to show that it loads.
			Assert.EndsWith(" " + Application.StartupPath + "\\EmptyMovie.swf" + Environment.NewLine + "playing " + path + Environment.NewLine, this.output.ToString());
			AxShockwaveFlash player = Player(form);
			player.Movie = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EmptyMovie.swf");
			player.Play();
			// If the shipped movie prints "playing" from here, a "cannot load" above came from its
			// path and not from the file.
			Assert.EndsWith("playing " + player.Movie + Environment.NewLine, this.output.ToString());
		}

		[Fact]
		public void FullScreenByTheButtonAndBackByEscape()
		{
			Form1 form = Start();
			Button button = (Button)Field(form, "buttonFullScreen");
			// The starting border style is kept to check that Escape restores it.
			FormBorderStyle style = form.FormBorderStyle;

			button.PerformClick();
			Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
			// The text must match the form's exactly, spelling included.
			Assert.Equal("NomalScreen", button.Text);

			typeof(Form).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new KeyPressEventArgs('\u001b') });
			Assert.Equal(style, form.FormBorderStyle);
			Assert.Equal("FullScreen", button.Text);
			form.Dispose();
		}

		[Fact]
		public void FlashCallsAnswerFromTheRemotes()
		{
			Form1 form = Start();
			cWiiMote* remote = Remote(form, 2);
			remote->a = true;
			remote->left = true;
			remote->x = 0.5f;
			remote->z = -1.25f;

			string value = Invoke(form, "getWiimote2Value", "");
			Assert.StartsWith("<object><property id=\"a\"><true/></property><property id=\"b\"><false/></property>", value);
			Assert.Contains("<property id=\"left\"><true/></property><property id=\"right\"><false/></property>", value);
			// The y value was never set and answers as 0.
			Assert.EndsWith("<property id=\"x\"><number>0.5</number></property><property id=\"y\"><number>0</number></property><property id=\"z\"><number>-1.25</number></property></object>", value);

			Assert.Equal(True, Invoke(form, "setWiimoteVibration", "<true/>"));
			// The call without a remote number acts on remote 1.
			Assert.True(Remote(form, 1)->rumble);
			Assert.Equal(True, Invoke(form, "setWiimote2LEDs", "<true/><false/><false/><true/>"));
			Assert.True(remote->led1 && !remote->led2 && !remote->led3 && remote->led4);
			// Running twice checks that a refused call changes nothing for the next one.
			for (int i = 0; i < 2; i++)
			{
				Assert.Equal(False, Invoke(form, "setWiimote4Vibration", "<true/>"));
				Assert.Equal(False, Invoke(form, "setWiimote3LEDs", "<true/><true/><false/><false/>"));
			}
			// An unknown call answers with an empty object and not with a failure.
			Assert.Equal("<object></object>", Invoke(form, "noSuchCall", ""));
			form.Dispose();
		}

		[Fact]
		public void ExitCallClosesTheWindow()
		{
			Form1 form = Start();

			Assert.Equal("<object></object>", Invoke(form, "exit", ""));
			// The window is gone only after pending messages are processed.
			Application.DoEvents();

			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void CloseTurnsOffAndDisconnectsEveryRemote()
		{
			Environment.SetEnvironmentVariable("WIIMOTE_REMOTES", "4");
			Form1 form = Start();
			Invoke(form, "setWiimote1LEDs", "<true/><true/><false/><false/>");
			Invoke(form, "setWiimote3LEDs", "<false/><false/><true/><true/>");

			form.Close();

			for (int number = 1; number <= 4; number++)
			{
				cWiiMote* remote = Remote(form, number);
				// All four remotes must end unlit and disconnected, including remote 3, which was
				// lit before closing.
				Assert.False(remote->led1 || remote->led2 || remote->led3 || remote->led4 || remote->connected);
			}
			Assert.Contains("remote 3: LEDs off off off off, rumble off", this.output.ToString());
		}

		[Fact]
		public void FSCommandsAnswerInTheMovieVariables()
		{
			Form1 form = Start();
			AxShockwaveFlash player = Player(form);
			Remote(form, 1)->home = true;

			player.MovieFSCommand("getWiimote1Value", "");
			// An FSCommand answer is stored in _level0.wiimote.value and also in the variable for
			// the numbered remote.
			Assert.Contains("<property id=\"home\"><true/></property>", player.GetVariable("_level0.wiimote.value"));
			Assert.Equal(player.GetVariable("_level0.wiimote.value"), player.GetVariable("_level0.wiimote1.value"));

			// FSCommand arguments are separated by spaces, one word per LED.
			player.MovieFSCommand("setWiimote2LEDs", "true true true true");
			Assert.Equal(True, player.GetVariable("_level0.wiimote2.value"));
			player.MovieFSCommand("setWiimote2LEDs", "true false");
			cWiiMote* remote = Remote(form, 2);
			// After a command with only two words, every LED of remote 2 is off, including those
			// the previous command lit.
			Assert.False(remote->led1 || remote->led2 || remote->led3 || remote->led4);
			form.Dispose();
		}
	}
}
