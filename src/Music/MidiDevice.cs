using System;
using System.Runtime.InteropServices;

namespace DOOM.Music
{
	/// <summary>
	/// Wraps winmm MIDI output. The constructor lists the output devices and opens one handle,
	/// which every later message goes through.
	/// </summary>
	class MidiDevice
	{
		// Helper defines to set up a MIDI call with message' bytes
		public enum MidiMessage
		{
			KeyRelease = 0x80,
			KeyPress = 0x90,
			KeyAfterTouch = 0xA0,
			ControlChange = 0xB0,
			PatchChange = 0xC0,
			ChannelAfterTouch = 0xD0,
			PitchWheelChange = 0xE0,
		}

		// MIDI errors
		public enum MidiError
		{
			MMSYSERR_NOERROR = 0,                   // no error
			MMSYSERR_BADDEVICEID = (MMSYSERR_BASE + 2),     // device ID out of range
			MMSYSERR_NOMEM = (MMSYSERR_BASE + 7),           // unable to allocate/lock memory
			MMSYSERR_ALLOCATED = (MMSYSERR_BASE + 4),       // specified resource is already allocated
			MMSYSERR_BADERRNUM = (MMSYSERR_BASE + 9),       // error value out of range
			MMSYSERR_INVALHANDLE = (MMSYSERR_BASE + 5),     // device handle is invalid
			MMSYSERR_INVALPARAM = (MMSYSERR_BASE + 11),     // invalid parameter passed
			MIDIERR_NODEVICE = (MIDIERR_BASE + 4),		// no MIDI device present or configured
			MIDIERR_STILLPLAYING = (MIDIERR_BASE + 1),      // buffers are still in the queue
		}

		public struct MIDIOUTCAPS
		{
			internal short wMid;
			internal short wPid;
			internal int vDriverVersion;  // Cannot use 2 shorts here, MarshalAs only works on complete blocks
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAXPNAMELEN)]
			internal string szPname;
			internal short wTechnology;
			internal short wVoices;
			internal short wNotes;
			internal short wChannelMask;
			internal int dwSupport;  // DWORD in MIDIOUTCAPS! (info at Microsoft Developer Network)
		}

		[DllImport("winmm.dll")]
		static extern MidiError midiOutOpen(ref int lphMidiOut, int uDeviceID, int dwCallback, int dwInstance, int dwFlags);
		[DllImport("winmm.dll")]
		static extern MidiError midiOutClose(int hMidiOut);
		[DllImport("winmm.dll")]
		static extern MidiError midiOutShortMsg(int hMidiOut, int dwMsg);
		[DllImport("winmm.dll", EntryPoint = "midiOutGetDevCapsA")]
		static extern MidiError midiOutGetDevCaps(int uDeviceID, ref MIDIOUTCAPS lpCaps, int uSize);
		[DllImport("winmm.dll")]
		static extern Int16 midiOutGetNumDevs();

		private const int MAXPNAMELEN = 32;             // max product name length (including NULL)
		private const int MMSYSERR_BASE = 0;
		private const int MIDIERR_BASE = 64;

		public MIDIOUTCAPS[] Devices;

		int MidiHandle = -1;

		public int DeviceCount = -1;

		public MidiDevice()
		{
			// The count can be zero, which leaves Devices empty.
			DeviceCount = midiOutGetNumDevs();

			Devices = new MIDIOUTCAPS[DeviceCount];

			for (int i = 0; i < DeviceCount; ++i)
			{
				Devices[i] = new MIDIOUTCAPS();
				// The size is passed so winmm knows how much of the structure it may fill.
				midiOutGetDevCaps(i, ref Devices[i], Marshal.SizeOf(Devices[i]));
			}

			// Device ID -1 is the MIDI mapper, so the system's default synthesizer is used. A zero
			// callback and zero flags mean no notifications come back.
			MidiError porterr = midiOutOpen(ref MidiHandle, -1, 0, 0, 0);

			if (porterr != MidiError.MMSYSERR_NOERROR)
			{
				// No handle was opened, so the finalizer has nothing to close.
				GC.SuppressFinalize(this);
				throw new Exception("Opening MIDI device failed with error " + porterr.ToString());
			}
		}

		/// <summary>
		/// A failure is only printed: an exception thrown on the finalizer thread would end the
		/// process.
		/// </summary>
		~MidiDevice()
		{
			MidiError porterr = midiOutClose(MidiHandle);
			if (porterr != MidiError.MMSYSERR_NOERROR)
			{
				Console.WriteLine("Closing MIDI device failed with error " + porterr.ToString());
			}
		}

		/// <summary>
		/// Data bytes that are not given are sent as zero.
		/// </summary>
		public void SendMidiMessage(MidiMessage Type, int Channel)
		{
			SendMidiMessage(Type, Channel, 0, 0);
		}

		public void SendMidiMessage(MidiMessage Type, int Channel, int DataByte1)
		{
			SendMidiMessage(Type, Channel, DataByte1, 0);
		}

		public void SendMidiMessage(MidiMessage Type, int Channel, int DataByte1, int DataByte2)
		{
			// Short message layout: status (type | channel) in the low byte, the first data byte
			// next, the second above it. Example: KeyPress on channel 9, key 60, velocity 127
			// gives 0x7F3C99. The channel must be 0-15 and the data bytes 0-127, or their bits
			// spill into the neighbouring byte.
			MidiError porterr = midiOutShortMsg(MidiHandle, ((int) Type) | Channel | DataByte1 << 8 | DataByte2 << 16);
			
			if (porterr != MidiError.MMSYSERR_NOERROR)
			{
				throw new Exception("Could not send MIDI message: " + porterr.ToString());
			}
		}
	}
}
