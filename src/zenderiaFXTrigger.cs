/*
 * The sound trigger owns the slice [m_info_top, m_info_top + m_info_num) of the effect's
 * sound-info array. It plays every cue whose ratio was crossed since the last update, tracked in
 * m_last_ratio.
 */
using UnityEngine;

namespace weltador
{
	/**
	 * @brief トリガー基底クラス.
	 */
	public abstract class zenderiaFXTrigger
	{
		///<summary>初期化依頼</summary>
		public virtual void Init(zenderiaFXPlug plug) {}
		///<summary>再生時刻が更新される度に呼ばれる</summary>
		public virtual void Update(zenderiaFXPlug plug, float ratio) {}
		///<summary>リピート開始時に呼ばれる更新コールバック</summary>
		public virtual void OnLooped(float loop_start_rate) {}
	}

	/**
	 * @brief サウンドトリガー.
	 */
	public class zenderiaFXSoundTrigger : zenderiaFXTrigger
	{
		uint m_info_top;
		uint m_info_num;
		float m_last_ratio;
		
		public zenderiaFXSoundTrigger(uint info_top, uint info_num)
		{
			m_info_top = info_top;
			m_info_num = info_num;
		}
		
		public zenderiaFXSoundTrigger(zenderiaMemReader r)
		{
			m_info_top = r.popUInt();
			m_info_num = r.popUInt();
		}
		
		///<summary>初期化依頼</summary>
		public override void Init(zenderiaFXPlug plug)
		{
			// -1 lies below any valid ratio, so a cue at 0 fires on the first update.
			m_last_ratio = -1.0f;
		}
		///<summary>再生時刻が更新される度に呼ばれる</summary>
		public override void Update(zenderiaFXPlug plug, float ratio)
		{
			if (m_last_ratio == ratio) return;//同じ
			if (ratio < 0.0f) return;//予約
			// Time moving backwards means a wrap; resetting to -1 replays all cues up to the new
			// ratio.
			if (m_last_ratio > ratio) m_last_ratio = -1.0f;// ループ発生
			zenderiaFXSoundInfo[] infos = plug.GetFx().GetSoundInfos();
			if (infos == null) return;
			uint i, ie;
			for (i = m_info_top, ie = m_info_top + m_info_num; i < ie; ++i)
			{
				zenderiaFXSoundInfo info = infos[i];
				// Half-open window (last, ratio]: last 0.2 and ratio 0.5 fire cues at 0.3 and 0.5
				// but not 0.2.
				if (m_last_ratio < info.ratio && info.ratio <= ratio)
				{
					Play(info, plug);
				}
			}
			m_last_ratio = ratio;
		}
		///<summary>リピート開始時に呼ばれる更新コールバック</summary>
		public override void OnLooped(float loop_start_rate)
		{
			// The next float below the loop start, so a cue exactly at loop_start_rate fires
			// again.
			m_last_ratio = System.MathF.BitDecrement(loop_start_rate);
		}
		
		private void Play(zenderiaFXSoundInfo info, zenderiaFXPlug plug)
		{
			if (zenderiaFXManager.PlaySoundDelegate != null)
			{
				zenderiaFXManager.PlaySoundDelegate(plug.GetFx(), info);
				return;
			}
			AudioSource source = info.audio_source;
			// The source is created on first play and kept in the info; InitSoundDelegate runs
			// right after creation.
			if (source == null)
			{
				AudioClip clip = zenderiaFXManager.GetAudioClip(info.clip_name);
				if (clip == null) return;
				source = info.CreateAudioSource(plug.GetFx(), clip);
				if (zenderiaFXManager.InitSoundDelegate != null)
					zenderiaFXManager.InitSoundDelegate(plug.GetFx(), info);
			}
			if (source != null) source.Play();
		}
	}
}
