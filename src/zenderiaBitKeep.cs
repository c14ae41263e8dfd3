/*
 * Reinterprets 32 bits in place: every field overlays the same four bytes, so storing one view and
 * reading another turns raw bits into a short, ushort, int, uint or float without arithmetic
 * conversion.
 */
using UnityEngine;
using System.Runtime.InteropServices;

namespace weltador
{
	[StructLayout(LayoutKind.Explicit)]
	public struct zenderiaBitKeep
	{
		[FieldOffset(0)] public short s;
		[FieldOffset(0)] public ushort us;
		[FieldOffset(0)] public int i;
		[FieldOffset(0)] public uint ui;
		[FieldOffset(0)] public float f;
		[FieldOffset(0)] public byte b0;
		[FieldOffset(1)] public byte b1;
		[FieldOffset(2)] public byte b2;
		[FieldOffset(3)] public byte b3;
		/// <summary>
		/// The one static instance is shared by every caller, so each conv call or byte write
		/// overwrites what the previous one left there; b0 is the lowest-addressed byte, so
		/// multi-byte results follow host byte order.
		/// </summary>
		public static zenderiaBitKeep instance = new zenderiaBitKeep();
		public static float conv(uint ui)
		{
			instance.ui = ui;
			return instance.f;
		}
		public static uint conv(float f)
		{
			instance.f = f;
			return instance.ui;
		}
	};

}
