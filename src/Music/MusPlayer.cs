/*
 * Plays a MUS score on a MidiDevice by turning each MUS event into a MIDI short message. The
 * constructor checks the header, reads the instrument table, sets the timer period and then plays
 * the first group of events at once. SendMidi plays events until one has bit 7 set, reads the
 * delay that follows, and arms a one-shot winmm timer that calls SendMidi again. ScorePointer and
 * ChannelVolumes carry the playback position from one callback to the next. Stop sets Stopped and
 * cancels the timer under TimerLock, so no callback can arm a new one afterwards.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;

namespace DOOM.Music
{
	class MusPlayer
	{
		/// <summary>
		/// The type sits in bits 4-6 of the descriptor byte; e.g. 0x93 &amp; 0x70 = 0x10, PressKey
		/// on channel 3. The values 0x50 and 0x70 fall to the default case.
		/// </summary>
		enum EventType
		{
			ReleaseKey = 0,
			PressKey = 0x10,
			PitchWheel = 0x20,
			SystemEvent = 0x30,
			ChangeController = 0x40,
			ScoreEnd = 0x60,
		}

		private const int TIMERR_NOERROR = 0;
		private const int TIME_ONESHOT = 0;
		private const int TIME_PERIODIC = 1;

		private MidiDevice Device;
		private byte[] MusFile;
		/// <summary>
		/// Last volume per channel, indexed after the 9/15 swap; a key press with no volume byte of
		/// its own reuses it.
		/// </summary>
		private int[] ChannelVolumes = {127, 127, 127, 127, 127, 127, 127, 127, 127, 127, 127, 127, 127, 127, 127, 127};
		private uint TimerResolution;
		private int TimerId;
		private bool Stopped;
		/// <summary>
		/// Guards Stopped and TimerId between the timer callback thread and Stop.
		/// </summary>
		private readonly object TimerLock = new object();
		public readonly int[] Instruments;

		delegate void TimerCallback(uint wTimerId, uint msg, int dwUser, int dw1, int dw2);

		[StructLayout(LayoutKind.Sequential)]
		private struct TIMECAPS
		{
			internal int wPeriodMin;
			internal int wPeriodMax;
		}

		[DllImport("winmm.dll")]
		private static extern int timeGetDevCaps(ref TIMECAPS lpTimeCaps, int uSize);
		[DllImport("winmm.dll")]
		private static extern int timeBeginPeriod(uint uPeriod);
		[DllImport("winmm.dll")]
		private static extern int timeEndPeriod(uint uPeriod);
		[DllImport("winmm.dll")]
		private static extern int timeSetEvent(uint uDelay, uint uResolution, TimerCallback lpFunction, int dwUser, int uFlags);
		[DllImport("winmm.dll")]
		private static extern int timeKillEvent(int uTimerId);

		public readonly int ScoreLength = -1;
		public readonly int ScoreStart = -1;
		public readonly int PrimaryChannelCount = -1;
		public readonly int SecondaryChannelCount = -1;
		public readonly int InstrumentCount = -1;

		/// <summary>
		/// Held in a field so the delegate stays reachable while winmm holds its function pointer
		/// between callbacks.
		/// </summary>
		TimerCallback MidiCallback;

		private int ScorePointer = -1;

		public MusPlayer(MidiDevice Device, byte[] MusFile)
		{
			this.Device = Device;
			this.MusFile = MusFile;

			if (MusFile.Length < 16)
			{
				throw new Exception("Invalid MUS file");
			}
			if (MusFile[0] != 'M' || MusFile[1] != 'U' || MusFile[2] != 'S' || MusFile[3] != 0x1A)
			{
				throw new Exception("File does not have MUS header");
			}

			// Header fields are little-endian 16-bit values; e.g. bytes 0x34 0x12 give 0x1234.
			ScoreLength = MusFile[4] + (MusFile[5] << 8);
			ScoreStart = MusFile[6] + (MusFile[7] << 8);
			PrimaryChannelCount = MusFile[8] + (MusFile[9] << 8);
			SecondaryChannelCount = MusFile[10] + (MusFile[11] << 8);
			InstrumentCount = MusFile[12] + (MusFile[13] << 8);

			if (16 + (InstrumentCount * 2) > MusFile.Length
				|| ScoreStart >= MusFile.Length
				|| ScoreStart + ScoreLength > MusFile.Length)
			{
				throw new Exception("Invalid MUS file");
			}

			Instruments = new int[InstrumentCount];

			for (int i = 0; i < InstrumentCount; ++i)
			{
				Instruments[i] = MusFile[(i * 2) + 16] + (MusFile[(i * 2) + 17] << 8);
			}

			ScorePointer = ScoreStart;

			TIMECAPS timecaps = new TIMECAPS();
			if (timeGetDevCaps(ref timecaps, Marshal.SizeOf(timecaps)) != TIMERR_NOERROR)
			{
				throw new Exception("Could not get timer resolution");
			}
			// Raises the minimum period to at least 1 ms without going above the maximum; e.g. min
			// 0 and max 1000000 give 1.
			TimerResolution = (uint) Math.Min(Math.Max(timecaps.wPeriodMin, 1), timecaps.wPeriodMax);
			timeBeginPeriod(TimerResolution);

			MidiCallback = SendMidi;

			// This first call runs on the constructor's thread, so playback starts as soon as the
			// player is built.
			SendMidi(0u, 0u, 0, 0, 0);
		}

		private void SendMidi(uint wTimerId, uint msg, int dwUser, int dw1, int dw2)
		{
			bool StopPlaying = false;
			
			while (!StopPlaying)
			{
				// First fetch event description
				byte EventDescr = FetchByte();
				EventType Event = (EventType) (EventDescr & 0x70);
				int ChannelNum = EventDescr & 0x0F;
				// Bit 7 marks the last event before a delay.
				StopPlaying = ((EventDescr & 0x80) != 0);
				
				// Channels 15 and 9 are swapped so the percussion channel matches MIDI
				if (ChannelNum == 0x0F)
				{
					ChannelNum = 9;
				}
				else if (ChannelNum == 9)
				{
					ChannelNum = 15;
				}

				switch (Event)
				{
					case EventType.ReleaseKey:
						{
							int Key = FetchByte() & 0x7F;
							Device.SendMidiMessage(MidiDevice.MidiMessage.KeyRelease, ChannelNum, Key);
							break;
						}

					case EventType.PressKey:
						{
							int Key = FetchByte();
							// Bit 7 of the key byte means a volume byte follows.
							if ((Key & 0x80) != 0)
							{
								ChannelVolumes[ChannelNum] = FetchByte() & 0x7F;
							}
							int Volume = ChannelVolumes[ChannelNum];
							Device.SendMidiMessage(MidiDevice.MidiMessage.KeyPress, ChannelNum, Key & 0x7F, Volume);
							break;
						}

					case EventType.PitchWheel:
						{
							// Scales the 8-bit value to 14-bit MIDI bend, split into 7-bit halves;
							// e.g. 128 gives 8192, low 0 and high 64, the centre.
							int Factor = FetchByte() << 6;
							Device.SendMidiMessage(MidiDevice.MidiMessage.PitchWheelChange, ChannelNum, Factor & 0x7F, (Factor >> 7) & 0x7F);
							break;
						}

					case EventType.SystemEvent:
						{
							int DataByte = 0;
							int SystemEvent = FetchByte() & 0x7F;
							switch (SystemEvent)
							{
								// Numbers outside 10-14 send controller 0.
								case 10: DataByte = 120; break;
								case 11: DataByte = 123; break;
								case 12: DataByte = 126; break;
								case 13: DataByte = 127; break;
								case 14: DataByte = 121; break;
							}
							Device.SendMidiMessage(MidiDevice.MidiMessage.ControlChange, ChannelNum, DataByte);
							break;
						}

					case EventType.ChangeController:
						{
							int ControlNum = FetchByte() & 0x7F;
							int ControlVal = FetchByte();
							switch (ControlNum)
							{
								// Controller 0 is an instrument change, sent as a patch change.
								case 0:
								{
									Device.SendMidiMessage(MidiDevice.MidiMessage.PatchChange, ChannelNum, ControlVal);
									break;
								}
								default:
								{
									// Numbers outside 1-9 send controller 0.
									int ControlNumToSend = 0;
									switch (ControlNum)
									{
										case 1: ControlNumToSend = 0x20; break;
										case 2: ControlNumToSend = 0x01; break;
										case 3: ControlNumToSend = 0x07; break;
										case 4: ControlNumToSend = 0x0A; break;
										case 5: ControlNumToSend = 0x0B; break;
										case 6: ControlNumToSend = 0x5B; break;
										case 7: ControlNumToSend = 0x5D; break;
										case 8: ControlNumToSend = 0x40; break;
										case 9: ControlNumToSend = 0x43; break;
									}
									Device.SendMidiMessage(MidiDevice.MidiMessage.ControlChange, ChannelNum, ControlNumToSend, ControlVal);
									break;
								}
							}

							break;
						}

					case EventType.ScoreEnd:
						{
							// Rewinds so the score loops; reading goes on until an event has bit 7
							// set.
							ScorePointer = ScoreStart;
							break;
						}

					default:
						{
							break;
						}
				}
			}

			// The delay is a big-endian variable-length number. Example: bytes 0x81 0x05 give
			// 1*128+5 = 133 ticks, about 950 ms. The timer is one-shot, so each callback
			// schedules the next one.
			int TimeDelay = 0;

			while (true)
			{
				byte TimeByte = FetchByte();
				// Bytes form a number with bits 0-6, where the most significant one comes first;
				// a set MSB means another byte follows
				TimeDelay = (TimeDelay * 128) + (TimeByte & 0x7F);
				if ((TimeByte & 0x80) == 0)
				{
					break;
				}
			}

			// Delay is in ticks of 1/140 second, converted to milliseconds
			lock (TimerLock)
			{
				// A callback that finishes after Stop finds Stopped set and arms no new timer.
				if (!Stopped)
				{
					// The milliseconds are truncated to a whole number by the cast.
					TimerId = timeSetEvent((uint) ((TimeDelay * 1000.0) / 140.0), TimerResolution, MidiCallback, 0, TIME_ONESHOT);
				}
			}
		}

		/// <summary>
		/// Cancels the pending timer, so no more of the score is played, and ends the timer period.
		/// </summary>
		public void Stop()
		{
			lock (TimerLock)
			{
				// Set under the lock that the callback takes to arm its timer, so once Stop
				// returns, no new timer is started.
				Stopped = true;
				timeKillEvent(TimerId);
				timeEndPeriod(TimerResolution);
			}
		}

		private byte FetchByte()
		{
			byte Result = MusFile[ScorePointer++];
			// Reading wraps at the end of the score, so an event or delay that runs past the end
			// goes on from ScoreStart.
			if (ScorePointer >= ScoreLength + ScoreStart)
			{
				ScorePointer = ScoreStart;
			}
			return Result;
		}
	}
}
