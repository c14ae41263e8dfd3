/*
 * Central static hub for effects. Create builds a GameObject and attaches either a component named
 * by script_name or, when that fails, a binary-driven effect fed from GetBinaryData. It then names
 * the object with a rising ID and registers it in FxList. Each resource getter (binary, shader,
 * texture, material, audio clip) asks its optional delegate first and falls back to Resources or
 * Shader.Find only when the delegate is unset or returns null. GetMaterial also shares materials
 * through MaterialCache, keyed by shader, texture name and render queue, with reference counts.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace weltador
{
    /**
    * @brief 管理クラス.
    */
    public class zenderiaFXManager
    {
        /// <summary>Fx一斉に再生速度を制御</summary>
        public static float MasterPlayRate = 1.0f;
        /// <summary>Fx一斉に再生を止めるためのフラグ</summary>
        public static int MasterStopFlags = 0;
        /// <summary>Fx一斉に隠すためのフラグ</summary>
        public static int MasterInvisibleFlags = 0;
        /// <summary>Fx一斉にシーン中のカメラから隠すためのカメラ</summary>
        public static Camera[] MasterCameras = null;
        /// <summary>Fx一斉にマテリアルの乗算色を制御</summary>
        public static Color MasterColor = new Color(1,1,1,1);
        /// <summary>Fx一斉にバウンズを制御. カメラによるカリングを変更できます.</summary>
        public static Bounds MeshBounds = new Bounds(Vector3.zero, new Vector3(10f, 10f, 10f));
        /// <summary>ターゲットカメラ</summary>
        public static Camera TargetCamera = null;
        /// <summary>作っているFxのリスト</summary>
        public static List<zenderiaFX> FxList = new List<zenderiaFX>();
        /// <summary>作っているFx数</summary>
        public static int FxNum = 0;
        /// <summary>ユニークID</summary>
        public static int FxID = 0;
        /// <summary>マテリアル生成の共有管理</summary>
        public static zenderiaFXMaterialCache MaterialCache = new zenderiaFXMaterialCache();
        /// <summary>マテリアル生成共有を許可</summary>
        public static bool EnableMaterialCache = true;
        // バイナリ更新時のチェックを行うか.
        public static bool EnableCheckTimestamp = true;
        // コンソールログを出力するか.
        public static bool EnableLog = true;

        /// <summary>Fx初期化</summary>
        public delegate void InitFxFunc(zenderiaFX fx, bool binary);
        /// <summary>Fx終了</summary>
        public delegate void DestroyFxFunc(zenderiaFX fx);
        /// <summary>Fx終了の問い合わせ</summary>
        public delegate bool QueryDestroyFxFunc(zenderiaFX fx);
        /// <summary>バイナリ取得</summary>
        public delegate TextAsset GetBinaryDataFunc(string binary_name);
        /// <summary>シェーダー取得</summary>
        public delegate Shader GetShaderFunc(string shader_name);
        /// <summary>テクスチャ取得</summary>
        public delegate Texture GetTextureFunc(string texture_name);
        /// <summary>マテリアル取得</summary>
        public delegate Material GetMaterialFunc(string shader_name, string texture_name, int render_queue);
        /// <summary>SE取得</summary>
        public delegate AudioClip GetAudioClipFunc(string clip_name);
        /// <summary>サウンド再生</summary>
        public delegate void SoundFunc(zenderiaFX fx, zenderiaFXSoundInfo info);
        /// <summary>リソース読み込み</summary>
        public delegate void ResourceLoadFunc(zenderiaFX.ResourceLoadWork work);
        /// <summary>Fx初期化の外部コールバック関数</summary>
        public static InitFxFunc InitFxDelegate = null;
        /// <summary>Fx終了の外部コールバック関数</summary>
        public static DestroyFxFunc DestroyFxDelegate = null;
        /// <summary>Fx終了の問い合わせの外部コールバック関数</summary>
        public static QueryDestroyFxFunc QueryDestroyFxDelegate = null;
        /// <summary>バイナリ取得の外部コールバック関数</summary>
        public static GetBinaryDataFunc GetBinaryDataDelegate = null;
        /// <summary>シェーダー取得の外部コールバック関数</summary>
        public static GetShaderFunc GetShaderDelegate = null;
        /// <summary>テクスチャ取得の外部コールバック関数</summary>
        public static GetTextureFunc GetTextureDelegate = null;
        /// <summary>マテリアル取得の外部コールバック関数</summary>
        public static GetMaterialFunc GetMaterialDelegate = null;
        /// <summary>SE取得の外部コールバック関数</summary>
        public static GetAudioClipFunc GetAudioClipDelegate = null;
        /// <summary>サウンド再生の外部コールバック関数</summary>
        public static SoundFunc PlaySoundDelegate = null;
        /// <summary>サウンド初期化の外部コールバック関数</summary>
        public static SoundFunc InitSoundDelegate = null;
        /// <summary>リソース読み込みの外部コールバック関数</summary>
        public static ResourceLoadFunc ResourceLoadDelegate = null;

        /// <summary>ログ</summary>
        public static void Log(string str)
        {
            // Output happens only when EnableLog is set and the player is a debug build, so
            // release builds print nothing whatever EnableLog holds.
            if (EnableLog)
            {
                if (UnityEngine.Debug.isDebugBuild)
                {
                    UnityEngine.Debug.Log(str);
                }
            }
        }
        /// <summary>エラーログ</summary>
        public static void LogError(string str)
        {
            // Same gate as Log: errors are dropped in non-debug builds.
            if (EnableLog)
            {
                if (UnityEngine.Debug.isDebugBuild)
                {
                    UnityEngine.Debug.LogError(str);
                }
            }
        }

        /// <summary>
        /// Scratch builder reused by GetMaterial to form cache keys; its Length is reset to zero
        /// before each key is built.
        /// </summary>
        static private StringBuilder ms_sb = new StringBuilder(128);


        /// <summary>
        /// Fxオブジェクトを作成
        /// </summary>
        /// <param name="script_name">スクリプトの名前.</param>
        public static zenderiaFX Create(string script_name)
        {
            GameObject gmo = new GameObject();
            // First tries a component whose type is named by script_name; a null result sends
            // control to the binary fallback below.
            zenderiaFX fx = (zenderiaFX)gmo.AddComponent(script_name);
            if (fx == null)
            {
                // Fallback: an asset of the same name drives a generic binary effect; BinaryData
                // is assigned only when that component was actually added.
                TextAsset bin = GetBinaryData(script_name);
                if (bin != null)
                {
                    fx = (zenderiaFX)gmo.AddComponent(typeof(zenderiaFXBinary));
                    if (fx != null)
                    {
                        fx.BinaryData = bin;
                    }
                }
            }
            // When neither route produced an effect, the empty GameObject is destroyed at once and
            // null is returned.
            if (fx == null)
            {
                UnityEngine.GameObject.DestroyImmediate(gmo);
            }
            else
            {
                // FxID is pre-incremented, so the first effect gets suffix 1, and IDs are not
                // reused after deletes.
                gmo.name = "_EeL_#" + (++FxID);
                if (FxList != null)
                {
                    // With FxList set to null, effects are created untracked and DeleteAll without
                    // an argument will not reach them.
                    fx.AddList(FxList);
                }
            }
            return fx;
        }

        /// <summary>
        /// 指定位置にワンショットで再生するFxを生成
        /// </summary>
        /// <param name="script_name">スクリプトの名前.</param>
        /// <param name="pos">再生する座標.</param>
        /// <param name="rot">再生する時の向き.</param>
        /// <param name="scale">再生する時のスケール.</param>
        public static zenderiaFX OneShot(string script_name, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            zenderiaFX fx = Create(script_name);
            if (fx)
            {
                // Applied only when Create succeeded; transform values are assigned as local
                // position, rotation and scale.
                fx.AutoDelete = true;
                fx.LoopEnd = true;
                fx.transform.localPosition = pos;
                fx.transform.localRotation = rot;
                fx.transform.localScale = scale;
            }
            return fx;
        }

        /// <summary>
        /// 作成済みFxを全て削除
        /// </summary>
        public static void DeleteAll()
        {
            DeleteAll(null);
        }
        /// <summary>
        /// 作成済みFxを全て削除
        /// </summary>
        public static void DeleteAll(List<zenderiaFX> fx_list)
        {
            // A null argument selects the global FxList.
            if (fx_list == null) fx_list = FxList;
            if (fx_list != null)
            {
                // Always destroys index 0 until the list is empty, so the loop ends only if each
                // DestroyImmediate removes that effect from this list.
                while (fx_list.Count > 0)
                {
                    fx_list[0].DestroyImmediate();
                }
            }
        }

        /// <summary>
        /// 作成済みFx回りを全てクリア
        /// </summary>
        public static void Clear()
        {
            if (MaterialCache != null)
            {
                // The cache forgets its entries before the effects are destroyed; its Clear
                // empties the list without destroying the materials.
                MaterialCache.Clear();
            }
            DeleteAll();
        }

        /// <summary>
        /// データを取得.
        /// まずコールバックを呼び出し、設定されていなければもしくはTextAssetデータを取得できなければ
        /// Resourcesフォルダから探します.
        /// </summary>
        public static TextAsset GetBinaryData(string name)
        {
            TextAsset textAsset = null;
            // A delegate returning null is treated like no delegate, so the Resources lookup still
            // runs.
            if (GetBinaryDataDelegate != null)
            {
                textAsset = GetBinaryDataDelegate(name);
                if (textAsset != null)
                {
                    return textAsset;
                }
            }
            // Returns null without logging when the asset is absent; Create relies on that null to
            // abandon the effect.
            textAsset = Resources.Load(name, typeof(TextAsset)) as TextAsset;
            return textAsset;
        }

        /// <summary>
        /// シェーダーを取得.
        /// まずコールバックを呼び出し、設定されていなければもしくはシェーダーを取得できなければ
        /// Shader.Findする
        /// </summary>
        public static Shader GetShader(string name)
        {
            Shader shader = null;
            if (GetShaderDelegate != null)
            {
                shader = GetShaderDelegate(name);
                if (shader != null)
                {
                    return shader;
                }
            }
            shader = Shader.Find(name);
            if (shader == null)
            {
                LogError("Error:Shader.Find(\"" + name + "\")");
            }
            return shader;
        }

        /// <summary>
        /// テクスチャを取得.
        /// まずコールバックを呼び出し、設定されていなければもしくはテクスチャを取得できなければ
        /// Resources.Loadする
        /// </summary>
        public static Texture GetTexture(string name)
        {
            // Null or empty names return null before the delegate runs and without an error log,
            // so a material can be built with no texture.
            if (name == null || name.Length == 0)
            {
                return null;
            }
            Texture texture = null;
            if (GetTextureDelegate != null)
            {
                texture = GetTextureDelegate(name);
                if (texture != null)
                {
                    return texture;
                }
            }
            texture = Resources.Load(name, typeof(Texture)) as Texture;
            if (texture == null)
            {
                LogError("Error:Resources.Load(\"" + name + "\", typeof(Texture))");
            }
            return texture;
        }

        /// <summary>
        /// 指定したシェーダとテクスチャと描画順でマテリアルを生成して取得.
        /// まずコールバックを呼び出し、設定されていなければもしくはマテリアルを取得できなければ
        /// 生成する
        /// </summary>
        public static Material GetMaterial(string shader_name, string texture_name, int render_queue)
        {
            // A null texture keeps this overload on the cached path keyed by texture_name.
            return GetMaterial(shader_name, texture_name, null, render_queue);
        }

        /// <summary>
        /// 指定したシェーダとテクスチャと描画順でマテリアルを生成して取得.
        /// まずコールバックを呼び出し、設定されていなければもしくはマテリアルを取得できなければ
        /// 生成する
        /// </summary>
        public static Material GetMaterial(string shader_name, string texture_name, Texture texture, int render_queue)
        {
            Material material = null;
            if (GetMaterialDelegate != null)
            {
                // The delegate sees only names and queue, not an explicit texture, so its result
                // wins even when a texture was passed.
                material = GetMaterialDelegate(shader_name, texture_name, render_queue);
                if (material != null)
                {
                    return material;
                }
            }
            string key;
            // A material with an explicit texture is the caller's own and is not cached.
            if (EnableMaterialCache && MaterialCache != null && texture == null)
            {
                // Key example: shader "Unlit/Transparent", texture "spark", queue 3000 gives
                // "Unlit/Transparent:spark:3000"; a different queue yields a separate material.
                ms_sb.Length = 0;
                ms_sb.AppendFormat("{0}:{1}:{2}", shader_name, texture_name, render_queue);
                key = ms_sb.ToString();
                // A hit raises the entry's reference count, which Release later lowers; an entry
                // holding a null material falls through and is rebuilt.
                if (MaterialCache.TryGetValue(ref key, out material, true) && material != null)
                {
                    return material;
                }
            }
            else
            {
                // The empty key marks the uncached path; it is never stored, because the Add below
                // uses the same condition.
                key = "";
            }
            material = new Material(GetShader(shader_name));
            // An explicit texture overrides texture_name.
            if (texture == null)
            {
                material.mainTexture = GetTexture(texture_name);
            }
            else
            {
                material.mainTexture = texture;
            }
            // Any negative value, such as -1, keeps the shader's default render queue.
            if (render_queue > -1)
            {
                material.renderQueue = render_queue;
            }
            if (EnableMaterialCache && MaterialCache != null && texture == null)
            {
                // Creates an entry with count 1, or for a key whose material was null, swaps in
                // the new material and keeps the count TryGetValue already raised.
                MaterialCache.Add(ref key, material);
            }
            return material;
        }

        /// <summary>
        /// Same delegate-then-Resources pattern as the other getters; a miss logs and returns null,
        /// and the sound trigger then skips playback.
        /// </summary>
        public static AudioClip GetAudioClip(string clip_name)
        {
            AudioClip clip = null;
            if (GetAudioClipDelegate != null)
            {
                clip = GetAudioClipDelegate(clip_name);
                if (clip != null)
                {
                    return clip;
                }
            }
            clip = (AudioClip)Resources.Load(clip_name, typeof(AudioClip));
            if (clip == null)
            {
                LogError("Error:Resources.Load(\"" + clip_name + "\", typeof(AudioClip))");
            }
            return clip;
        }
    }
}
