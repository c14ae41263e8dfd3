using UnityEngine;

namespace weltador
{
	/// <summary>
	/// バイナリ配列から型に応じたサイズ分読んでデータを返す。
	/// </summary>
	public class zenderiaMemReader
	{
		private byte[] m_bytes;
		private int m_len;
		private int m_cur;
		/// <summary>
		/// Created lazily and reused by popString to avoid an allocation per call.
		/// </summary>
		private System.Text.StringBuilder m_sb;
		/// <summary>
		/// constructor
		/// </summary>
		public zenderiaMemReader()
		{
			m_bytes = null;
			m_cur = 0;
			m_len = 0;
		}
		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="bytes"></param>
		public zenderiaMemReader(byte[] bytes)
		{
			SetData(bytes);
		}

		/// <summary>
		/// byte配列を登録して先頭から読む
		/// </summary>
		/// <param name="bytes"></param>
		public void SetData(byte[] bytes)
		{
			m_bytes = bytes;
			m_cur = 0;
			if (null != m_bytes) {
				m_len = m_bytes.Length;
			} else {
				m_len = 0;
			}
		}
		/// <summary>
		/// 指定バイトだけ読み飛ばす
		/// </summary>
		/// <param name="n"></param>
		public void Skip(int n)
		{
			m_cur += n;
			// Clamps to the end; a negative n is not clamped and can move the cursor before 0.
			if (m_len < m_cur) {
				m_cur = m_len;
			}
		}
		/// <summary>
		/// バイトを返す
		/// </summary>
		/// <returns></returns>
		public byte popByte()
		{
			// Past the end it returns 0 instead of throwing, so truncated data reads as zeros.
			return (m_cur < m_len) ? m_bytes[m_cur++] : (byte)0;
		}
		/// <summary>
		/// charを返す
		/// </summary>
		/// <returns></returns>
		public char popChar()
		{
			return (m_cur < m_len) ? (char)m_bytes[m_cur++] : '\0';
		}
		/// <summary>
		/// shortを返す
		/// </summary>
		/// <returns></returns>
		public short popShort()
		{
			// Bytes go through the shared zenderiaBitKeep instance, so the result depends on host
			// byte order.
			pop2();
			return zenderiaBitKeep.instance.s;
		}
		/// <summary>
		/// ushortを返す
		/// </summary>
		/// <returns></returns>
		public ushort popUShort()
		{
			pop2();
			return zenderiaBitKeep.instance.us;
		}
		/// <summary>
		/// intを返す
		/// </summary>
		/// <returns></returns>
		public int popInt()
		{
			pop4();
			return zenderiaBitKeep.instance.i;
		}
		/// <summary>
		/// uintを返す
		/// </summary>
		/// <returns></returns>
		public uint popUInt()
		{
			pop4();
			return zenderiaBitKeep.instance.ui;
		}
		/// <summary>
		/// floatを返す
		/// </summary>
		/// <returns></returns>
		public float popFloat()
		{
			pop4();
			return zenderiaBitKeep.instance.f;
		}
		/// <summary>
		/// floatの配列を返す、引数にlenを設定すると先頭のlenをlenに設定して返す
		/// </summary>
		/// <returns></returns>
		public float[] popFloatArray()
		{
			return popFloatArray(popUInt());
		}
		public float[] popFloatArray(uint len)
		{
			// A zero length gives an empty array; reading past the end fills zeros.
			float[] ret = new float[len];
			for (uint i = 0; i < len; i++) {
				ret[i] = popFloat();
			}
			return ret;
		}
		/// <summary>
		/// intの配列を返す、引数にlenを設定すると先頭のlenをlenに設定して返す
		/// </summary>
		/// <returns></returns>
		public int[] popIntArray()
		{
			return popIntArray(popUInt());
		}
		public int[] popIntArray(uint len)
		{
			int[] ret = new int[len];
			for (uint i = 0; i < len; i++) {
				ret[i] = popInt();
			}
			return ret;
		}
		/// <summary>
		/// '\0'が見つかるまでの文字列を返す
		/// </summary>
		/// <returns></returns>
		public string popString()
		{
			if (null == m_sb) {
				m_sb = new System.Text.StringBuilder(256);
			} else {
				m_sb.Length = 0;
			}
			// The first ushort is a byte offset measured from the cursor before it is read; the
			// cursor jumps there after the characters are read.
			int cur = m_cur + popUShort();
			int len = popUShort();
			if (0 == len) {
				// An empty string returns without the jump, leaving the cursor just after the
				// length field.
				return "";
			}
			for (int i = 0; i < len; i++) {
				// Each byte becomes one char, so multibyte text does not decode.
				m_sb.Append(popChar());
			}
			m_cur = cur;
			return m_sb.ToString();
		}
		public void popString(System.Text.StringBuilder sb)
		{
			// Reads until a null byte or the end of data; the null byte is consumed.
			while (!IsEnd()) {
				char c = popChar();
				if (c == '\0') {
					break;
				}
				sb.Append(c);
			}
		}
		/// <summary>
		/// 読み込み終わっているか
		/// </summary>
		/// <returns></returns>
		public bool IsEnd()
		{
			return m_len <= m_cur;
		}

		/// <summary>
		/// 現在のカーソル取得
		/// </summary>
		/// <returns></returns>
		public int GetCur()
		{
			return m_cur;
		}
		/// <summary>
		/// カーソルをセット
		/// </summary>
		/// <param name="cur"></param>
		public void SetCur(int cur)
		{
			// No range check here; later pops past the end return zeros.
			m_cur = cur;
		}
		private void pop2()
		{
			zenderiaBitKeep.instance.b0 = popByte();
			zenderiaBitKeep.instance.b1 = popByte();
		}
		private void pop4()
		{
			zenderiaBitKeep.instance.b0 = popByte();
			zenderiaBitKeep.instance.b1 = popByte();
			zenderiaBitKeep.instance.b2 = popByte();
			zenderiaBitKeep.instance.b3 = popByte();
		}
	};

}
