/*
 * Checks where the manager finds textures, shaders, clips and materials, and how effects use them.
 * Delegates are asked first, then files under Resources, and misses are logged. Materials are
 * shared per shader, texture name and queue until released. Effects can swap shader and texture
 * names and the render queue. A host can take over loading through ResourceLoadDelegate, and
 * binary data can be read for its names alone.
 */
using System.Collections.Generic;
using UnityEngine;
using weltador;
using Xunit;

namespace weltador.Tests
{
    public class zenderiaFXResourceTests : zenderiaFXTestBase
    {
        /// <summary>
        /// Plays an effect whose one plug holds only this trail, so the trail's material is the one
        /// named by the script's single object, shader and texture.
        /// </summary>
        static zenderiaFXTrail PlayTrail()
        {
            zenderiaFXTrail trail = new zenderiaFXTrail(0, 0, 0, 0, 1f, 10f, 0f, 1f, 0.5f, 0, 0, 0f);
            zenderiaFXTestScript.ms_plugs = () => new zenderiaFXPlug[] {
                new zenderiaFXPlug(0f, 1f, false, null, new zenderiaFXObject[] { trail }, null, null) };
            zenderiaFXManager.Create("zenderiaFXTestScript");
            return trail;
        }

        [Fact]
        public void DelegatesComeFirstThenResourcesAndTheMissingAreLogged()
        {
            WithResources(() =>
            {
                // The texture delegate serves "a" only, and the shader delegate serves nothing, so
                // the other lookups fall through to Resources.
                Texture served = new Texture { name = "served" };
                zenderiaFXManager.GetTextureDelegate = name => name == "a" ? served : null;
                zenderiaFXManager.GetShaderDelegate = name => null;
                string log = CaptureLog(() =>
                {
                    Assert.Same(served, zenderiaFXManager.GetTexture("a"));
                    // "b" is missing from the delegate but has a file, so it loads from Resources;
                    // "c" has neither, returns null and is logged.
                    Assert.Equal("b", zenderiaFXManager.GetTexture("b").name);
                    Assert.Null(zenderiaFXManager.GetTexture("c"));
                    Assert.Null(zenderiaFXManager.GetTexture(""));
                    Assert.Equal("snd", zenderiaFXManager.GetAudioClip("snd").name);
                    Assert.Equal("FX/Add", zenderiaFXManager.GetShader("FX/Add").name);
                    Assert.Null(zenderiaFXManager.GetShader(""));
                });
                // Only two misses are logged: the empty texture name returns null silently, but
                // the empty shader name reaches Shader.Find. Carriage returns are stripped so the
                // newline check holds on any platform.
                Assert.Equal("Error:Resources.Load(\"c\", typeof(Texture))\nError:Shader.Find(\"\")\n", log.Replace("\r", ""));
            }, ("a.png", new byte[0]), ("b.png", new byte[0]), ("snd.wav", new byte[0]));
        }

        [Fact]
        public void MaterialsAreSharedPerShaderTextureAndQueueAndCounted()
        {
            // Fetched twice here, so the cache holds two uses of this material.
            Material a = zenderiaFXManager.GetMaterial("FX/Add", "tex", 3000);
            Assert.Same(a, zenderiaFXManager.GetMaterial("FX/Add", "tex", 3000));
            Material b = zenderiaFXManager.GetMaterial("FX/Add", "tex", 3001);
            Assert.NotSame(a, b);
            Assert.Equal(3001, b.renderQueue);
            // A queue of -1 leaves the material at 2000.
            Assert.Equal(2000, zenderiaFXManager.GetMaterial("FX/Add", "tex", -1).renderQueue);

            zenderiaFXManager.MaterialCache.Release(a);
            Step(1);
            // One release of two leaves the material alive after a frame; the second release lets
            // that frame destroy it, so the next request builds a new one.
            Assert.True(a);
            zenderiaFXManager.MaterialCache.Release(a);
            Step(1);
            Assert.False(a);
            Assert.NotSame(a, zenderiaFXManager.GetMaterial("FX/Add", "tex", 3000));
            // A texture handed over, as deferred loading does, is drawn even when the name is shared.
            Texture first = new Texture { name = "first" }, second = new Texture { name = "second" };
            Assert.Same(first, zenderiaFXManager.GetMaterial("FX/Add", "tex", first, 3000).mainTexture);
            Assert.Same(second, zenderiaFXManager.GetMaterial("FX/Add", "tex", second, 3000).mainTexture);

            // A delegate's material and any material without the cache are the caller's own.
            Material own = new Material(Shader.Find("FX/Own"));
            zenderiaFXManager.GetMaterialDelegate = (shader, texture, queue) => own;
            Assert.Same(own, zenderiaFXManager.GetMaterial("FX/Add", "tex", 3000));
            zenderiaFXManager.GetMaterialDelegate = null;
            zenderiaFXManager.EnableMaterialCache = false;
            // With the cache off, every request builds its own material.
            Assert.NotSame(zenderiaFXManager.GetMaterial("FX/Add", "tex", 3000), zenderiaFXManager.GetMaterial("FX/Add", "tex", 3000));
        }

        [Fact]
        public void ObjectsTakeReplacedNamesAndRenderQueues()
        {
            zenderiaFXTrail trail = PlayTrail();
            zenderiaFX fx = zenderiaFXManager.FxList[0];
            // Pairs of object name and new name: only "obj" matches this effect's object, and the
            // lone trailing "odd" has no partner.
            fx.ReplaceShaderNames = new string[] { "obj", "FX/New", "other", "FX/Other" };
            fx.ReplaceTextureNames = new string[] { "obj", "tex2", "odd" };
            fx.ChangeRenderQueue = 4000;
            Step(1);
            Assert.Equal("FX/New", fx.GetShaderNames()[0]);
            Assert.Equal("tex2", fx.GetTextureNames()[0]);
            Assert.Equal("FX/New", trail.m_mate.shader.name);
            Assert.Equal(4000, trail.m_mate.renderQueue);

            // Setting the queue directly clears the pending ChangeRenderQueue to -1 and reaches
            // the trail's material without a frame.
            fx.SetRenderQueue(2500);
            Assert.Equal(-1, fx.ChangeRenderQueue);
            Assert.Equal(2500, fx.GetRenderQueue());
            Assert.Equal(2500, trail.m_mate.renderQueue);
        }

        [Fact]
        public void DeferredLoadingWaitsForTheHostAndUsesItsTextures()
        {
            var works = new List<zenderiaFX.ResourceLoadWork>();
            zenderiaFXManager.ResourceLoadDelegate = work => works.Add(work);
            zenderiaFXTrail trail = PlayTrail();
            zenderiaFX fx = zenderiaFXManager.FxList[0];
            // While the host has not finished, frames pass but the effect stays at frame 0 with no
            // material and no draws.
            Step(5);
            zenderiaFX.ResourceLoadWork w = Assert.Single(works);
            Assert.Same(fx, w.fx);
            Assert.True(fx.IsLoading());
            Assert.Equal(0f, fx.GetCurFrame());
            Assert.Null(trail.m_mate);
            Assert.Empty(Graphics.drawn);

            Texture loaded = new Texture { name = "loaded" };
            w.textures[0] = loaded;
            // Completing the load clears the work's fx and builds the material from the texture
            // the host put in the slot; only then do frames count, so five more steps give frame
            // 5.
            fx.ResourceLoadComplete();
            Assert.False(fx.IsLoading());
            Assert.Null(w.fx);
            Assert.Same(loaded, trail.m_mate.mainTexture);
            Step(5);
            Assert.Equal(5f, fx.GetCurFrame());
            Assert.NotEmpty(Graphics.drawn);
        }

        [Fact]
        public void CollectingInformationGivesTheNamesAndMakesNoPlugs()
        {
            // Header, one object's names, one 2D sound, then one plug whose counts of works,
            // objects, triggers and children are all zero.
            byte[] data = new zenderiaFXTestData().Header(60f).Names("trail", "FX/Add", "fx_trail")
                .U32(1).Sound2D(7, 0.5f, "se_whoosh")
                .U32(1).Plug(0f, 1f).U32(0).U32(0).U32(0).U32(0).ToArray();
            int loads = 0;
            zenderiaFXManager.ResourceLoadDelegate = work => loads++;
            zenderiaFXBinary fx = MakeObject(Vector3.zero).AddComponent<zenderiaFXBinary>();
            fx.BinaryData = new TextAsset(data);
            // Reads the names and sound infos without building plugs, calling the load delegate or
            // logging, and leaves the static flag off and BinaryData in place.
            string log = CaptureLog(() => fx.InitForCollectInformation());
            Assert.Equal(new string[] { "trail" }, fx.GetObjectNames());
            Assert.Equal(new string[] { "FX/Add" }, fx.GetShaderNames());
            Assert.Equal(new string[] { "fx_trail" }, fx.GetTextureNames());
            Assert.Equal("se_whoosh", fx.GetSoundInfos()[0].clip_name);
            Assert.Null(fx.GetPlugs());
            Assert.Equal(0, loads);
            Assert.Equal("", log);
            Assert.False(zenderiaFX.IsInitForCollectInformation);
            Assert.NotNull(fx.BinaryData);
        }
    }
}
