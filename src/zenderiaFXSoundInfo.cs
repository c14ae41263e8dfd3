/*
 * Data record for one sound cue of an effect, plus a helper that attaches and configures an
 * AudioSource for it on the effect's GameObject. The 2D constructor fills both distances with
 * float.MaxValue, the 3D one takes them as given, and the parameterless one leaves them zero.
 */
using System;
using UnityEngine;

namespace weltador
{
	/**
	 * @brief サウンド情報.
	 */
	public class zenderiaFXSoundInfo
	{
		/// <summary>音タイプ</summary>
		public enum SOUNDTYPE
		{
			ST_2D = 1,
			ST_3D = 2,
		}

		/// <summary>ユニークID</summary>
		public int id;
		/// <summary>再生する位置（０〜１）</summary>
		public float ratio;
		/// <summary>音タイプ</summary>
		public SOUNDTYPE type;
		/// <summary>ループ有効</summary>
		public bool loop;
		/// <summary>ボリューム</summary>
		public float volume;
		/// <summary>３Ｄの減衰開始距離</summary>
		public float distance_min;
		/// <summary>３Ｄの減衰終了距離</summary>
		public float distance_max;
		/// <summary>3/2D用クリップ名</summary>
		public string clip_name;
		/// <summary>3/2D用AudioSource</summary>
		public AudioSource audio_source;
		
		/// <summary>ユーザーデータ</summary>
		public System.Object user_data = null;
		
		public zenderiaFXSoundInfo()
		{
		}
		
		public zenderiaFXSoundInfo(int id_, float ratio_, bool loop_, float volume_, string clip_name_)
		{
			id = id_;
			ratio = ratio_;
			type = SOUNDTYPE.ST_2D;
			loop = loop_;
			volume = volume_;
			// Non-zero distances mean CreateAudioSource copies float.MaxValue into both
			// AudioSource distance settings.
			distance_min = float.MaxValue;
			distance_max = float.MaxValue;
			clip_name = clip_name_;
			audio_source = null;
			user_data = null;
		}
		
		public zenderiaFXSoundInfo(int id_, float ratio_, bool loop_, float volume_, float distance_min_, float distance_max_, string clip_name_)
		{
			id = id_;
			ratio = ratio_;
			type = SOUNDTYPE.ST_3D;
			loop = loop_;
			volume = volume_;
			distance_min = distance_min_;
			distance_max = distance_max_;
			clip_name = clip_name_;
			audio_source = null;
			user_data = null;
		}

		/// <summary>サウンドを作る.</summary>
		public AudioSource CreateAudioSource(zenderiaFX fx, AudioClip clip)
		{
			if (clip == null)
			{
				return null;
			}
			// A source from an earlier call is destroyed first, so repeated calls do not pile up
			// AudioSource components on the object.
			if (audio_source != null)
			{
				UnityEngine.Object.Destroy(audio_source);
			}
			audio_source = fx.gameObject.AddComponent<AudioSource>();
			if (audio_source == null)
			{
				return null;
			}
			audio_source.clip = clip;
			audio_source.loop = loop;
			audio_source.volume = volume;
			// Sound starts only through an explicit Play call.
			audio_source.playOnAwake = false;
			// Distances are copied unless both are zero, which keeps the AudioSource defaults for
			// infos made with the parameterless constructor.
			if (0 != distance_min || 0 != distance_max)
			{
				audio_source.minDistance = distance_min;
				audio_source.maxDistance = distance_max;
			}
			return audio_source;
		}
	}
}
