/*
 * Plays a WAV file through winmm directly. Play reads the bytes, and Parse walks the RIFF chunks
 * for the first fmt and data chunks and rejects anything but PCM. Only then is the clip in
 * progress stopped and a device opened on the wave mapper with that format. The samples and a
 * WAVEHDR are copied into unmanaged memory held in the three static handles, prepared and queued
 * with waveOutWrite, which returns while playback goes on. Nothing reports the end: Tick must be
 * called repeatedly to see the header's done bit and release the device and memory, and until then
 * or a Stop, Busy stays true.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TonySoprano;

/// <summary>
/// Plays one PCM WAV clip at a time through the winmm wave output, outside Unity's audio system.
/// Every member must be called from the same thread.
/// </summary>
internal static class NativeVoice
{
	/// <summary>
	/// Pack = 1 keeps the struct at 18 bytes with no padding after cbSize; cbSize stays 0 because
	/// Parse never sets it, which is what plain PCM takes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	private struct WAVEFORMATEX
	{
		public ushort wFormatTag, nChannels;
		public uint nSamplesPerSec, nAvgBytesPerSec;
		public ushort nBlockAlign, wBitsPerSample, cbSize;
	}
	[StructLayout(LayoutKind.Sequential)]
	private struct WAVEHDR
	{
		public IntPtr lpData;
		public uint dwBufferLength, dwBytesRecorded;
		public IntPtr dwUser;
		public uint dwFlags, dwLoops;
		public IntPtr lpNext, reserved;
	}
	private const uint WaveMapper = 0xFFFFFFFF;
	private const int WhdrDone = 1;
	private static readonly int HeaderSize = Marshal.SizeOf<WAVEHDR>();
	/// <summary>
	/// Tick reads dwFlags at this offset straight from the unmanaged header, since winmm sets the
	/// done bit there and not in any managed copy.
	/// </summary>
	private static readonly int FlagsOffset = (int)Marshal.OffsetOf<WAVEHDR>(nameof(WAVEHDR.dwFlags));
	/// <summary>
	/// Each handle is zero when nothing is held; header and samples are HGlobal blocks that only
	/// Release frees.
	/// </summary>
	private static IntPtr device, header, samples;
	internal static bool Busy => device != IntPtr.Zero;
	/// <summary>
	/// The file is read and checked before the clip already playing is stopped, so a bad file
	/// leaves that clip playing.
	/// </summary>
	internal static void Play(string path)
	{
		byte[] file = File.ReadAllBytes(path);
		var format = Parse(file, out int offset, out int length);
		Stop();
		try
		{
			// A null callback with flags 0 means winmm sends no notice at the end, so Tick's
			// polling is the only way completion is seen.
			Check(waveOutOpen(out IntPtr opened, WaveMapper, ref format, IntPtr.Zero, IntPtr.Zero, 0), "waveOutOpen");
			device = opened;
			// At least one byte is allocated even when the data chunk is empty.
			samples = Marshal.AllocHGlobal(Math.Max(length, 1));
			Marshal.Copy(file, offset, samples, length);
			header = Marshal.AllocHGlobal(HeaderSize);
			Marshal.StructureToPtr(new WAVEHDR { lpData = samples, dwBufferLength = (uint)length }, header, false);
			// The header is prepared before it is written; Release unprepares it before the device
			// is closed and its memory freed.
			Check(waveOutPrepareHeader(device, header, (uint)HeaderSize), "waveOutPrepareHeader");
			Check(waveOutWrite(device, header, (uint)HeaderSize), "waveOutWrite");
		}
		catch
		{
			Stop();
			throw;
		}
	}
	internal static void Tick()
	{
		if (header != IntPtr.Zero && (Marshal.ReadInt32(header, FlagsOffset) & WhdrDone) != 0)
			Release();
	}
	internal static void Stop()
	{
		// Reset ends playback and marks the queued buffer done, so the unprepare in Release can go
		// through.
		if (device != IntPtr.Zero) waveOutReset(device);
		Release();
	}
	private static void Release()
	{
		if (device != IntPtr.Zero)
		{
			if (header != IntPtr.Zero) waveOutUnprepareHeader(device, header, (uint)HeaderSize);
			waveOutClose(device);
			device = IntPtr.Zero;
		}
		if (header != IntPtr.Zero) Marshal.FreeHGlobal(header);
		if (samples != IntPtr.Zero) Marshal.FreeHGlobal(samples);
		header = samples = IntPtr.Zero;
	}
	private static WAVEFORMATEX Parse(byte[] file, out int offset, out int length)
	{
		if (file.Length < 12 || Tag(file, 0) != "RIFF" || Tag(file, 8) != "WAVE")
			throw new InvalidDataException("Not a RIFF/WAVE file");
		WAVEFORMATEX? format = null;
		offset = length = -1;
		for (long at = 12; at + 8 <= file.Length;)
		{
			string id = Tag(file, (int)at);
			int body = (int)at + 8;
			// A chunk that claims more bytes than the file holds is cut at the end of the file.
			int size = (int)Math.Min(BitConverter.ToUInt32(file, (int)at + 4), (uint)(file.Length - body));
			if (id == "fmt " && format == null)
			{
				if (size < 16) throw new InvalidDataException("WAVE fmt chunk is too short");
				format = new WAVEFORMATEX
				{
					wFormatTag = BitConverter.ToUInt16(file, body),
					nChannels = BitConverter.ToUInt16(file, body + 2),
					nSamplesPerSec = BitConverter.ToUInt32(file, body + 4),
					nAvgBytesPerSec = BitConverter.ToUInt32(file, body + 8),
					nBlockAlign = BitConverter.ToUInt16(file, body + 12),
					wBitsPerSample = BitConverter.ToUInt16(file, body + 14),
				};
			}
			else if (id == "data" && length < 0)
			{
				offset = body;
				length = size;
			}
			// Chunks are padded to even length: a 5-byte chunk at 12 has its body at 20 and the
			// next chunk at 20 + 5 + 1 = 26.
			at = body + (long)size + (size & 1);
		}
		if (format == null) throw new InvalidDataException("WAVE file has no fmt chunk");
		if (length < 0) throw new InvalidDataException("WAVE file has no data chunk");
		if (format.Value.wFormatTag != 1) throw new InvalidDataException("WAVE file is not PCM");
		return format.Value;
	}
	private static string Tag(byte[] file, int at) => Encoding.ASCII.GetString(file, at, 4);
	private static void Check(uint result, string call)
	{
		if (result != 0) throw new InvalidOperationException($"{call} failed with MMRESULT {result}");
	}
	[DllImport("winmm")] private static extern uint waveOutOpen(out IntPtr hwo, uint deviceId, ref WAVEFORMATEX fmt, IntPtr callback, IntPtr instance, uint flags);
	[DllImport("winmm")] private static extern uint waveOutPrepareHeader(IntPtr hwo, IntPtr hdr, uint size);
	[DllImport("winmm")] private static extern uint waveOutWrite(IntPtr hwo, IntPtr hdr, uint size);
	[DllImport("winmm")] private static extern uint waveOutUnprepareHeader(IntPtr hwo, IntPtr hdr, uint size);
	[DllImport("winmm")] private static extern uint waveOutReset(IntPtr hwo);
	[DllImport("winmm")] private static extern uint waveOutClose(IntPtr hwo);
}
