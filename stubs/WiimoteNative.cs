// Stand-in for the native Wii Remote library and the remotes behind it (a device that can't be
// had here). It keeps each remote's state in the cWiiMote struct, at the byte offsets that Form1
// reads:
//   0 to 10   buttons A, B, 1, 2, +, -, HOME, up, down, left, right (one bool each)
//   12, 16, 20 acceleration x, y, z in g (float)
//   76        rumble
//   77 to 80  LEDs 1 to 4
//   116       data stream running
//   120       device index (int), 124 connected: the stand-in's own
// How many remotes it finds is set by the environment variable WIIMOTE_REMOTES (none when unset).
// A stand-in remote sends no reports; the outputs it is sent are printed on standard output.
namespace wiiimouto
{
	using System;
	using System.Runtime.InteropServices;
	using System.Threading;

	[StructLayout(LayoutKind.Explicit, Size = 128)]
	public struct cWiiMote
	{
		[FieldOffset(0)] public bool a;
		[FieldOffset(1)] public bool b;
		[FieldOffset(2)] public bool one;
		[FieldOffset(3)] public bool two;
		[FieldOffset(4)] public bool plus;
		[FieldOffset(5)] public bool minus;
		[FieldOffset(6)] public bool home;
		[FieldOffset(7)] public bool up;
		[FieldOffset(8)] public bool down;
		[FieldOffset(9)] public bool left;
		[FieldOffset(10)] public bool right;
		[FieldOffset(12)] public float x;
		[FieldOffset(16)] public float y;
		[FieldOffset(20)] public float z;
		[FieldOffset(76)] public bool rumble;
		[FieldOffset(77)] public bool led1;
		[FieldOffset(78)] public bool led2;
		[FieldOffset(79)] public bool led3;
		[FieldOffset(80)] public bool led4;
		[FieldOffset(116)] public bool dataStreamRunning;
		[FieldOffset(120)] public int deviceIndex;
		[FieldOffset(124)] public bool connected;
	}

	[CLSCompliant(false)]
	public static unsafe class WiimoteNative
	{
		public static bool ConnectToDevice(cWiiMote* remote, int index)
		{
			int found;
			int.TryParse(Environment.GetEnvironmentVariable("WIIMOTE_REMOTES"), out found);
			if (index >= found)
			{
				return false;
			}
			remote->deviceIndex = index;
			remote->connected = true;
			return true;
		}

		public static bool StartDataStream(cWiiMote* remote)
		{
			remote->dataStreamRunning = remote->connected;
			return remote->connected;
		}

		public static void HeartBeat(cWiiMote* remote, int timeout)
		{
			// No report ever comes from a stand-in remote, so the wait runs out and the state stays.
			Thread.Sleep(timeout);
		}

		public static bool UpdateOutputs(cWiiMote* remote)
		{
			if (!remote->connected)
			{
				return false;
			}
			Console.WriteLine("remote {0}: LEDs {1} {2} {3} {4}, rumble {5}", remote->deviceIndex + 1,
				OnOff(remote->led1), OnOff(remote->led2), OnOff(remote->led3), OnOff(remote->led4), OnOff(remote->rumble));
			return true;
		}

		public static void Disconnect(cWiiMote* remote)
		{
			remote->connected = false;
			remote->dataStreamRunning = false;
		}

		private static string OnOff(bool value)
		{
			return value ? "on" : "off";
		}
	}
}
