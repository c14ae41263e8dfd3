/*
 * Checks when an effect's sound infos play: each plays once as the effect's frame ratio passes its
 * own ratio, and again on every loop. By default the manager fetches one clip and makes one
 * AudioSource per sound on the effect's object, set up from the info. A PlaySoundDelegate replaces
 * all of that, and a clip that cannot be found plays nothing and is logged.
 */
using System.Collections.Generic;
using UnityEngine;
using weltador;
using Xunit;

namespace weltador.Tests
{
    public class zenderiaFXSoundTests : zenderiaFXTestBase
    {
        // A 30 frame loop: a 2D sound at the start and a 3D one half way through the plug's span.
        static void PlayLoopWithSounds()
        {
            zenderiaFXTestScript.ms_loop = true;
            zenderiaFXTestScript.ms_end_frame = 30f;
            zenderiaFXTestScript.ms_loop_last_frame = 30f;
            zenderiaFXTestScript.ms_sounds = new zenderiaFXSoundInfo[] {
                new zenderiaFXSoundInfo(1, 0f, false, 0.5f, "se_start"),
                new zenderiaFXSoundInfo(2, 0.5f, true, 1f, 2f, 20f, "se_mid") };
            zenderiaFXTestScript.ms_plugs = () => new zenderiaFXPlug[] {
                new zenderiaFXPlug(0f, 1f, false, null, null, new zenderiaFXTrigger[] { new zenderiaFXSoundTrigger(0, 2) }, null) };
            zenderiaFXManager.Create("zenderiaFXTestScript");
        }

        [Fact]
        public void SoundsPlayOnceAsTheRatioPassesAndAgainAfterALoop()
        {
            var clips = new List<string>();
            zenderiaFXManager.GetAudioClipDelegate = name => { clips.Add(name); return new AudioClip { name = name }; };
            int inits = 0;
            zenderiaFXManager.InitSoundDelegate = (fx_, info) => inits++;
            PlayLoopWithSounds();
            var played = new List<string>();
            for (int i = 0; i < 60; i++)
            {
                Step(1);
                // Labels each play with its 1-based step number.
                foreach (AudioSource s in AudioSource.played) played.Add(i + 1 + ":" + s.clip.name);
                AudioSource.played.Clear();
            }
            // Ratio 0.5 of 30 frames fires se_mid at step 15; after the loop wraps at 30, both
            // fire again, at steps 31 and 45.
            Assert.Equal(new List<string> { "1:se_start", "15:se_mid", "31:se_start", "45:se_mid" }, played);
            // One source and one clip for each sound, set up from its info.
            Assert.Equal(new List<string> { "se_start", "se_mid" }, clips);
            Assert.Equal(2, inits);
            zenderiaFXSoundInfo mid = zenderiaFXManager.FxList[0].GetSoundInfos()[1];
            Assert.Same(zenderiaFXManager.FxList[0].gameObject, mid.audio_source.gameObject);
            Assert.True(mid.audio_source.loop);
            Assert.False(mid.audio_source.playOnAwake);
            Assert.Equal(2f, mid.audio_source.minDistance);
            Assert.Equal(20f, mid.audio_source.maxDistance);
            Assert.Equal(0.5f, zenderiaFXManager.FxList[0].GetSoundInfos()[0].audio_source.volume);
        }

        [Fact]
        public void PlaySoundDelegateTakesOverAndAMissingClipPlaysNothing()
        {
            var ids = new List<int>();
            zenderiaFXManager.PlaySoundDelegate = (fx_, info) => ids.Add(info.id);
            PlayLoopWithSounds();
            Step(15);
            // The delegate gets both ids within 15 frames; no AudioSource is made or played.
            Assert.Equal(new List<int> { 1, 2 }, ids);
            Assert.Empty(AudioSource.played);
            Assert.Null(zenderiaFXManager.FxList[0].GetSoundInfos()[0].audio_source);

            zenderiaFXManager.DeleteAll();
            zenderiaFXManager.PlaySoundDelegate = null;
            PlayLoopWithSounds();
            // No clip delegate and no Resources file for "se_start", so the load fails, is logged
            // and nothing plays.
            string log = CaptureLog(() => Step(1));
            Assert.Empty(AudioSource.played);
            Assert.Contains("Error:Resources.Load(\"se_start\", typeof(AudioClip))", log);
        }
    }
}
