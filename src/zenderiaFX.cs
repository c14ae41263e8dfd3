/*
 * Base MonoBehaviour for an effect whose data comes from derived types. Start counts the instance
 * in zenderiaFXManager.FxNum and runs InitFx, which picks binary or script setup through the
 * virtual IB and IS and applies the name replacements. InitFx then either starts the plugs at once
 * or hands a ResourceLoadWork to the manager's loader and waits for ResourceLoadComplete. Each
 * LateUpdate keeps position, rotation or scale from following the parent as the extend flags say,
 * then turns elapsed seconds into frames for UpdateFx. UpdateFx advances, clamps or wraps the
 * frame counter, chooses cameras and runs UpdatePlugs, which tests a bounding sphere against a
 * frustum-plane cache shared by all instances.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

namespace weltador
{
/// <summary>
/// Derived types override the name, stamp and sound getters and IB/IS; the base versions return
/// null, empty or zero, so name replacement and texture slots do nothing here.
/// </summary>
public abstract class zenderiaFX : MonoBehaviour
{
     public  Color               BaseColor  = new Color( 1f,1f,1f,1f );
     /// <summary>
     /// Any nonzero value, like a nonzero zenderiaFXManager.MasterStopFlags, makes UpdateFx pass
     /// zero elapsed frames, so the effect freezes but its plugs are still updated.
     /// </summary>
     public  int                 StopFlags = 0;
     public  int                 InvisibleFlags = 0;
     /// <summary>
     /// Delay in seconds, scaled by PlayRate and the master rate. While it is nonzero, UpdateFx
     /// only counts it down and returns, so neither frames nor plugs advance, including on the call
     /// that drains it.
     /// </summary>
     public  float               Wait   = 0f;
     public  float               PlayRate = 1f;
     public  bool                AutoDelete = false;
     /// <summary>
     /// When set, a looping effect stops wrapping and runs to m_end_frame like a one-shot.
     /// </summary>
     public  bool                LoopEnd = false;
     public  bool                CameraCulling = true;
     public  float               ViewShift = 0f;
     public  float               DrawPrioViewShift = -0.0001f;
     /// <summary>
     /// Uses Time.realtimeSinceStartup differences instead of Time.deltaTime, so Unity's time scale
     /// does not slow the effect.
     /// </summary>
     public  bool                UseRealTime = false;
     /// <summary>
     /// Overrides m_render_queue in GetRenderQueue while it is -1 or more; SetRenderQueue puts it
     /// back to -1 whenever it sends a new queue value.
     /// </summary>
     public  int                 ChangeRenderQueue = -1;
     /// <summary>
     /// When it holds any camera, each non-null entry gets an UpdatePlugs call, but only the first
     /// gets the elapsed frames; the rest get zero so time is counted once.
     /// </summary>
     public  Camera[]            Cameras = null;
     /// <summary>
     /// Flat pairs of object name then new shader name, read two at a time by ReplaceResNames; an
     /// odd last entry is ignored.
     /// </summary>
     public  string[]            ReplaceShaderNames = null;
     public  string[]            ReplaceTextureNames = null;
     /// <summary>
     /// One-shot request, consumed by the next UpdateFx, which rewinds to frame 0 and re-inits the
     /// plugs.
     /// </summary>
     public  bool                Reset = false;
     protected zenderiaXorShift       m_rand = new zenderiaXorShift();
     /// <summary>
     /// If empty and BinaryData is null, InitFx fills it with a path built from GetName().
     /// </summary>
     public  string              BinaryName = null;
     public  TextAsset           BinaryData = null;
    /// <summary>
    /// Both view-shift vectors are rebuilt in UpdatePlugs for each camera before the plugs update,
    /// so they hold the values for the camera being processed.
    /// </summary>
    [HideInInspector] public Vector3 add_view_shift = new Vector3();
    [HideInInspector] public Vector3 draw_view_shift = new Vector3();

    /// <summary>
    /// When true, InitFx tries the binary path, falls back to script mode if IB returns false, then
    /// clears this flag so later inits use m_script directly.
    /// </summary>
    protected   bool                m_check_binary = false;
    protected   bool                m_script = false;
    /// <summary>
    /// Frame where non-looping playback clamps and may end; compared against m_cur_frame, which
    /// counts 60 frames per scaled second.
    /// </summary>
    protected   float               m_end_frame = 0f;
    protected   int                 m_render_queue = -1;
    protected   float               m_cur_frame = 0f;
    protected   float               m_loop_top_frame = 0f;
    protected   float               m_loop_last_frame = 0f;
    protected   bool                m_loop = false;
    /// <summary>
    /// When true, reaching m_end_frame does not end playback until no plug reports IsActive.
    /// </summary>
    protected   bool                m_plug_end_wait = false;
    /// <summary>
    /// Reported by IsEnd; set when playback reaches its end and cleared only by Reset.
    /// </summary>
    protected   bool                m_play_end = true;

    // カメラに対するカリング範囲
    protected   Vector3             m_cull_pos;
    /// <summary>
    /// Radius in local units; UpdatePlugs multiplies it by the average lossy scale when that scale
    /// is not (1,1,1).
    /// </summary>
    protected   float               m_cull_radius;
    /// <summary>
    /// Result of the last culling test in UpdatePlugs, for the most recent camera only.
    /// </summary>
    protected   bool                m_cull = false;

    // エフェクトプラグ。
    protected   zenderiaFXPlug[]         m_plugs;

    // リスト管理用
    protected   List<zenderiaFX>         m_fx_list;

    /// <summary>
    /// While true, the next LateUpdate that finds a parent re-captures the init values; Start
    /// clears it when position, rotation and scale are all inherited.
    /// </summary>
    protected   bool                m_update_extend_info = true;
    /// <summary>
    /// Each extend flag says whether that component follows the parent; when one is false,
    /// LateUpdate pulls the transform back toward the captured value.
    /// </summary>
    protected   bool                m_extend_pos = true;
    protected   bool                m_extend_rot = true;
    protected   bool                m_extend_scale = true;
    /// <summary>
    /// Offset from the parent's position when position is inherited, otherwise the world position
    /// to hold.
    /// </summary>
    protected   Vector3             m_init_pos  = new Vector3(0f, 0f, 0f);
    /// <summary>
    /// World rotation to hold when rotation is not inherited; identity otherwise.
    /// </summary>
    protected   Quaternion          m_init_rot;// クォタニオン。
    /// <summary>
    /// Local scale at capture time, used to cancel the parent's lossy scale when scale is not
    /// inherited.
    /// </summary>
    protected   Vector3             m_init_scale;

    public  Transform _transform { get; private set; }
    public  zenderiaXorShift GetRand() { return m_rand; }
    public  zenderiaFXPlug[] GetPlugs() { return m_plugs; }

    /// <summary>
    /// FxNum is raised here and lowered in OnDestroy, so the count covers effects that have started
    /// and not yet been destroyed.
    /// </summary>
    void Start()
    {
        _transform = base.transform;
        
        zenderiaFXManager.FxNum++;
        InitFx();

        if ( m_extend_pos && m_extend_rot && m_extend_scale )
        {
            m_update_extend_info = false;
        }
        else if( _transform.parent != null )
        {
            // Capture needs a parent because UpdateExtendInfo reads the parent's position; without
            // one, capture waits for a later LateUpdate.
            UpdateExtendInfo();
        }
    }
    
    void OnDestroy()
    {
        if( zenderiaFXManager.DestroyFxDelegate != null )
        {
            zenderiaFXManager.DestroyFxDelegate(this);
        }

        // Clearing fx on a pending load lets a loader that still holds the work item see that the
        // effect is gone.
        if( m_res_load_work != null )
        {
            m_res_load_work.fx = null;
            m_res_load_work = null;
        }
        
        // エフェクトプラグ削除通知。
        if( m_plugs != null )
        {
            for( int i = 0, n = m_plugs.Length; i < n; i++ )
            {
                m_plugs[i].OnDestroy();
            }
        }
        
        // Leaves any list set through AddList, so the list does not keep a destroyed effect.
        RemoveList();
        zenderiaFXManager.FxNum--;
    }
    
    void LateUpdate()
    {
        // リソース読み込み中は更新しない。
        if( m_res_load_work != null )
        {
            // Nothing runs until ResourceLoadComplete clears m_res_load_work, including the frame
            // counter and the Wait countdown.
            return;
        }

        // エクステンド情報を更新する必要があるならドゾー。
        if( m_update_extend_info && _transform.parent != null )
        {
            UpdateExtendInfo();
        }
        
        // 位置、回転をエミッタに適応。
        if( !m_update_extend_info )
        {
            // Position not inherited: snap back to the captured world position, and also to the
            // captured world rotation if rotation is not inherited either.
            if( !m_extend_pos )
            {
                Vector3 cur_pos = _transform.position;
                if( !cur_pos.Equals(m_init_pos) )
                {
                    _transform.position = m_init_pos;
                }

                if( !m_extend_rot )
                {
                    Quaternion cur_rot = _transform.rotation;
                    if( !cur_rot.Equals(m_init_rot) )
                    {
                        _transform.rotation = m_init_rot;
                    }
                }
            }
            else if( !m_extend_rot )
            {
                Quaternion cur_rot = _transform.rotation;
                if( !cur_rot.Equals(m_init_rot) )
                {
                    _transform.rotation = m_init_rot;
                    if( !m_extend_scale )
                    {
                        _transform.position = _transform.parent.transform.position + m_init_pos;
                    }
                    else
                    {
                        Vector3 para_scale = _transform.parent.transform.lossyScale;
                        _transform.position = _transform.parent.transform.position + new Vector3(m_init_pos.x*para_scale.x, m_init_pos.y*para_scale.y, m_init_pos.z*para_scale.z );
                    }
                }
            }
            
            // Scale not inherited: divide the captured local scale by the parent's lossy scale so
            // world size stays fixed. E.g. init (1,1,1) under parent (2,4,1) gives local
            // (0.5,0.25,1); a zero parent axis gives 1 for that axis.
            if( !m_extend_scale )
            {
                // エフェクトプレハブのスケール。
                Transform para_tr = _transform.parent.transform;
                Vector3 para_scale = para_tr.lossyScale;
                
                // 親のスケール。
                if( para_scale.x != 1f || para_scale.y != 1f || para_scale.z !=1f )
                {
                    para_scale.x = (para_scale.x != 0f) ? m_init_scale.x / para_scale.x : 1f;
                    para_scale.y = (para_scale.y != 0f) ? m_init_scale.y / para_scale.y : 1f;
                    para_scale.z = (para_scale.z != 0f) ? m_init_scale.z / para_scale.z : 1f;
                    
                    _transform.localScale = para_scale;
                    
                    // With position and rotation both inherited, the position is rebuilt from the
                    // parent's rotation and position alone, so the offset is not stretched by the
                    // parent's scale.
                    if( m_extend_pos && m_extend_rot )
                    {
                        _transform.position = para_tr.rotation * m_init_pos + para_tr.position;
                    }
                }
            }
        }

        // 時間更新チェック
        float elapsed_frame;
        if( !UseRealTime )
        {
            elapsed_frame = Time.deltaTime;
        }
        else
        {
            float time = Time.realtimeSinceStartup;
            // Zero marks "no sample yet", so the first real-time update counts zero instead of the
            // whole time since startup.
            if( m_real_time == 0f )
            {
                m_real_time = time;
                elapsed_frame = 0f;
            }
            else
            {
                elapsed_frame = time - m_real_time;
            }
            m_real_time = time;
        }
        
        UpdateFx( elapsed_frame, null, false );
    }

    /// <summary>
    /// Public so a caller can drive the effect by hand, limit it to one camera or force wrapping
    /// even when the effect does not loop.
    /// </summary>
    public void UpdateFx(float delta_time, Camera only_camera, bool force_loop )
    {
        // Without plugs, child objects are destroyed and the effect is initialized again before it
        // updates.
        if( m_plugs == null )
        {
            zenderiaUtil.DeleteChildren(gameObject);
            InitFx();
        }
        if ( Reset )
        {
            Reset = false;
            LoopEnd = false;
            m_play_end = false;
            m_update_extend_info = true;
            InitPlugs();
            m_cur_frame = 0f;
        }

        // 時間更新。
        float elapsed_frame;
        // Scaled seconds become frames at 60 per second, e.g. delta 0.02 with PlayRate 1 and
        // master rate 1 gives 1.2 frames.
        if( StopFlags == 0 && zenderiaFXManager.MasterStopFlags == 0 )
        {
            elapsed_frame = delta_time * PlayRate * zenderiaFXManager.MasterPlayRate;
            if( Wait != 0 )
            {
                Wait -= elapsed_frame;
                if( Wait <= 0 )
                {
                    Wait = 0;
                }
                return;
            }
            elapsed_frame *= 60f;
        }
        else
        {
            elapsed_frame = 0f;
        }
        
        m_cur_frame += elapsed_frame;

        // One-shot path, taken unless wrapping is forced or the effect loops and LoopEnd is still
        // false.
        if( !force_loop && (!m_loop || LoopEnd) )
        {
            if( m_cur_frame >= m_end_frame )
            {
                m_cur_frame = m_end_frame;
                
                // 待つ。
                if( !m_plug_end_wait || !IsActive() )
                {
                    m_play_end = true;
                    if( AutoDelete )
                    {
                        Destroy();
                        return;
                    }
                }
            }
        }
        else
        {
            // Wraps into the loop range. E.g. last 100, top 20, frame 130: 130 - 100 = 30, the
            // span is 80 so 30 stays, plus 20 gives 50. With top > 0 and a span of zero or less,
            // the frame lands on top.
            if( m_cur_frame > m_loop_last_frame )
            {
                m_cur_frame -= m_loop_last_frame * (int)(m_cur_frame / m_loop_last_frame);
                if( m_loop_top_frame > 0 )
                {
                    float l = m_loop_last_frame - m_loop_top_frame;
                    if( l > 0 )
                    {
                        m_cur_frame -= l * (int)( m_cur_frame / l );
                    }
                    else
                    {
                        m_cur_frame = 0;
                    }
                    m_cur_frame += m_loop_top_frame;
                }
                
                // ループ通知を送る。
                if( m_plugs != null )
                {
                    for( int i = 0, n = m_plugs.Length; i < n; i++ )
                    {
                        m_plugs[i].OnLooped();
                    }
                }
            }
        }
        
        // Camera choice in order: only_camera, then this effect's Cameras, then the manager's
        // MasterCameras, then TargetCamera or Camera.main.
        if( only_camera != null )
        {
            UpdatePlugs(only_camera, elapsed_frame);
        }
        else if( Cameras == null || Cameras.Length == 0 )
        {
            if( zenderiaFXManager.MasterCameras == null || zenderiaFXManager.MasterCameras.Length == 0 )
            {
                Camera target_camera = zenderiaFXManager.TargetCamera;

                if( target_camera == null )
                {
                    target_camera = Camera.main;
                }
            
                // A Camera on this object or its nearest ancestor overrides TargetCamera and
                // Camera.main.
                Transform p = _transform;
                while(p != null)
                {
                    Camera camera = p.GetComponent<Camera>();
                    if(camera != null)
                    {
                        target_camera = camera;
                        break;
                    }
                    p = p.parent;
                }
                if( target_camera != null )
                {
                    UpdatePlugs(target_camera, elapsed_frame);
                }
            }
            else
            {
                for( int i = 0, n = zenderiaFXManager.MasterCameras.Length; i < n; i++ )
                {
                    Camera camera = zenderiaFXManager.MasterCameras[i];
                    if( camera != null )
                    {
                        UpdatePlugs(camera, elapsed_frame);
                        elapsed_frame = 0;
                    }
                }
            }
        }
        else
        {
            for( int i = 0, n = Cameras.Length; i < n; i++ )
            {
                if( Cameras[i] != null )
                {
                    UpdatePlugs(Cameras[i], elapsed_frame);
                    elapsed_frame = 0f;
                }
            }
        }
	}

    // 描画順取得。
    public int GetRenderQueue()
    {
        // The override wins whenever it is set, even if plugs were given a different queue.
        if( ChangeRenderQueue > -1 ) return ChangeRenderQueue;
        return m_render_queue;
    }
    
    // エフェクトプラグに送る。
    public void SetRenderQueue(int render_queue) 
    {
        // Does nothing before plugs exist, and nothing when the value is unchanged, so repeated
        // calls do not reach the plugs.
        if( m_plugs != null )
        {
            if( m_render_queue != render_queue )
            {
                ChangeRenderQueue = -1;
                
                m_render_queue = render_queue;
                for( int i = 0, n = m_plugs.Length; i < n; i++ )
                {
                    m_plugs[i].SetRenderQueue(render_queue);
                }
            }
        }
    }

    /// <summary>
    /// With m_extend_pos set this needs a parent, because the offset is measured from the parent's
    /// position.
    /// </summary>
    public void UpdateExtendInfo()
    {
        // 位置。
        if( m_extend_pos )
        {
            m_init_pos = _transform.position - _transform.parent.transform.position;
        }
        else
        {
            m_init_pos = _transform.position;
        }
        
        // 回転。
        if( !m_extend_rot )
        {
            m_init_rot = _transform.rotation;
        }
        else
        {
            m_init_rot = Quaternion.identity;
        }
        
        // スケール。
        m_init_scale = _transform.localScale;

        m_update_extend_info = false;
    }

    public void SetShaderName(string object_name, string new_shader_name)
    {
        // Writes into the shader-name array at each index whose object name matches, so the arrays
        // from GetObjectNames and GetShaderNames must line up by index.
        SetResName(GetObjectNames(), GetShaderNames(), object_name, new_shader_name);
    }

    public void SetTextureName(string object_name, string new_texture_name)
    {
        SetResName(GetObjectNames(), GetTextureNames(), object_name, new_texture_name);
    }

    /// <summary>
    /// Does nothing if either array is null; every matching object name is changed, so duplicate
    /// names all get the new value.
    /// </summary>
    private void SetResName(string[] object_names, string[] res_names, string object_name, string new_res_name)
    {
        if( object_names == null ) return;
        if( res_names == null ) return;
        for( int i = 0, n = object_names.Length; i < n; i++ )
        {
            if( object_names[i].Equals(object_name) )
            {
                res_names[i] = new_res_name;
            }
        }
    }

    /// <summary>
    /// False when there are no plugs, so an empty effect never holds its end.
    /// </summary>
    private bool IsActive()
    {
        if(m_plugs != null)
        {
            for( int i = 0, n = m_plugs.Length; i < n; i++ )
            {
                if( m_plugs[i].IsActive() ) return true;
            }
        }
        return false;
    }
    


    private void InitPlugs()
    {
        if( m_plugs != null )
        {
            // エフェクトプラグ初期化。
            for( int i = 0, n = m_plugs.Length; i < n; i++ )
            {
                // Each plug gets this effect and its transform; Reset and ResourceLoadComplete
                // call this again to restart the plugs.
                m_plugs[i].Init(this, null, _transform);
            }
        }
    }

    /// <summary>
    /// Culling only sets m_cull; the plugs are still updated afterwards and can read the result
    /// through IsCull.
    /// </summary>
    protected void UpdatePlugs(Camera camera, float elapsed_frame)
    {
        if( m_plugs != null )
        {
            Vector3 cur_pos = _transform.position;
            
            // カメラカリング
            m_cull = false;
            if( CameraCulling )
            {
                float 	global_scale;
                // The radius is negated because the sphere is culled when its center is further
                // than the radius on the negative side of any frustum plane.
                float 	cull_radius = -m_cull_radius;
            
                Vector3 para_scale = _transform.lossyScale;
                if( para_scale.x != 1f || para_scale.y !=1f || para_scale.z !=1f )
                {
                    // Non-unit scale is averaged, e.g. lossy (1,2,3) gives 2, doubling both the
                    // radius and the offset of the cull center.
                    global_scale = ( para_scale.x + para_scale.y + para_scale.z ) * (1f/3f);
                    cull_radius *= global_scale;
                }
                else
                {
                    global_scale = 1f;
                }
                
                Vector3 cull_pos;
                // A zero offset means the sphere is centered on the effect itself.
                if( m_cull_pos.x != 0f || m_cull_pos.y != 0f ||
                    m_cull_pos.z != 0f )
                {
                    cull_pos = m_cull_pos;
                    if( global_scale != 1f )
                    {
                        cull_pos *= global_scale;
                    }
                    cull_pos += cur_pos;
                }
                else
                {
                    cull_pos = cur_pos;
                }
                
                // Planes are cached in statics shared by all effects and rebuilt only when the
                // camera or the frame changes, so many effects seen by one camera in one frame
                // compute them once.
                if( _cull_camera != camera ||
                    _cull_frame != Time.frameCount ||
                    _cull_planes == null )
                {
                    _cull_camera = camera;
                    _cull_frame =  Time.frameCount;
                    _cull_planes = GeometryUtility.CalculateFrustumPlanes(camera);
                }
                
                for( int i = 0; i < 6; i++ )
                {
                    if( _cull_planes[i].GetDistanceToPoint( cull_pos ) < cull_radius )
                    {
                        m_cull = true;
                        break;
                    }
                }
            }

            // カメラ情報設定。
            zenderiaFXObject.SetCamInfo(camera);
            
            // 平行投影の場合はカメラの向きを使う。
            Vector3 dir;
            // Perspective cameras use the direction from the camera to the effect; orthographic
            // ones use the camera's forward, where that direction is the same everywhere.
            if( !camera.isOrthoGraphic )
            {
                dir = cur_pos - zenderiaFXObject._cam_pos;
                dir.Normalize();
            }
            else
            {
                dir = zenderiaFXObject._cam_forward;
            }
            
            // 正反シフト
            if( ViewShift != 0 )
            {
                draw_view_shift = dir * ViewShift;
            }
            else
            {
                draw_view_shift = Vector3.zero;
            }
            
            // 正シフト
            if( DrawPrioViewShift != 0 )
            {
                add_view_shift = dir * DrawPrioViewShift;
            }
            else
            {
                add_view_shift = Vector3.zero;
            }
            
            for( int i = 0, n = m_plugs.Length; i < n; i++ )
            {
                m_plugs[i].Update( camera, elapsed_frame );
            }
            
            // 使用後にリセットしておく。
            zenderiaFXObject.SetCamInfo(null);
        }
    }

    protected void ReplaceResNames()
    {
        if( ReplaceShaderNames != null )
        {
            // Masking with ~1 rounds the length down to even, e.g. 5 entries give pairs (0,1) and
            // (2,3), so i+1 stays in range.
            for( uint i = 0, n = (uint)(ReplaceShaderNames.Length&~1); i < n; i+= 2 )
            {
                SetShaderName( ReplaceShaderNames[i], ReplaceShaderNames[i+1] );
            }
        }
        
        if( ReplaceTextureNames != null )
        {
            for( uint i = 0, n = (uint)(ReplaceTextureNames.Length&~1); i < n; i+= 2 )
            {
                SetTextureName( ReplaceTextureNames[i], ReplaceTextureNames[i+1] );
            }
        }
    }
    
    /// <summary>
    /// Runs from Start, from UpdateFx when plugs are missing and from InitForCollectInformation; in
    /// the last case it stops before setting up plugs or resources.
    /// </summary>
    private void InitFx()
    {
        if(!IsInitForCollectInformation)
        {
            // The lookup tables are filled once; later calls return early.
            zenderiaSinCos.Init();
        }

        if( m_check_binary )
        {
            // バイナリ名指定されてなかったらGAME OBJECT NAMEをバイナリ名にする。
            if( BinaryData == null && string.IsNullOrEmpty( BinaryName ) )
            {
                BinaryName = "eelBinary/bin_" + GetName();
            }
            // ちゃんとバイナリデータが見つけられた場合、バイナリ処理を走らせる。
            // そうでなければ、強制スクリプト処理で走る。
            if( IB() )
            {
                if( UnityEngine.Debug.isDebugBuild && ! IsInitForCollectInformation )
                {
                    zenderiaFXManager.Log("zenderiaFX:CheckedStamp:Run:Binary:" + ToString() + ":" + BinaryName);
                }
                m_script = false;
            }
            else 
            {
                BinaryName = "";
                BinaryData = null;
                m_script = true;
                IS();
                if( UnityEngine.Debug.isDebugBuild && ! IsInitForCollectInformation )
                {
                    zenderiaFXManager.Log("zenderiaFX:CheckedStamp:Run:Script:" + ToString());
                }
            }
            m_check_binary  =false;
        }
        else
        {
            if( !m_script )
            {
                // バイナリ名指定されてなかったらGAMEOBJECT NAMEをバイナリ名にする。
                if( BinaryData == null && string.IsNullOrEmpty( BinaryName ) )
                {
                    BinaryName = "eelBinary/bin_" + GetName();
                }
                
                if( IB() )
                {
                    if( UnityEngine.Debug.isDebugBuild && ! IsInitForCollectInformation )
                    {
                        zenderiaFXManager.Log("zenderiaFX:Run:Binary:" + ToString() + ":" + BinaryName);
                    }
                }
                else if( UnityEngine.Debug.isDebugBuild && ! IsInitForCollectInformation )
                {
                    zenderiaFXManager.Log("zenderiaFX:Run:Binary:"+ToString()+":"+BinaryName+":Error");
                }
            }
            else
            {
                IS();
                if( UnityEngine.Debug.isDebugBuild && ! IsInitForCollectInformation )
                {
                    zenderiaFXManager.Log("zenderiaFX:Run:Script:" + ToString());
                }
            }
        }

        if(IsInitForCollectInformation)
        {
            return;
        }

        // テクスチャ読み込み
        if( zenderiaFXManager.ResourceLoadDelegate == null )
        {
            InitPlugs();
        }
        else
        {
            m_res_load_work = new ResourceLoadWork();
            m_res_load_work.fx = this;
            if( GetTextureNames() != null && GetTextureNames().Length > 0 )
            {
                // The textures array has one slot per texture name and stays null when there are
                // none.
                m_res_load_work.textures = new Texture[GetTextureNames().Length];
            }
            zenderiaFXManager.ResourceLoadDelegate(m_res_load_work);
        }
    }

    /// <summary>
    /// The base version returns true; a false result sends the checking path to script mode and
    /// clears BinaryName and BinaryData.
    /// </summary>
    virtual protected bool IB()
    {
        if(IsInitForCollectInformation)
        {
            return true;
        }
        ReplaceResNames();
        // The bool tells the init delegate whether binary (true) or script (false) setup ran.
        if( zenderiaFXManager.InitFxDelegate != null ) zenderiaFXManager.InitFxDelegate( this, true );

        return true;
    }

    virtual protected void IS()
    {
        if(IsInitForCollectInformation)
        {
            return;
        }
        ReplaceResNames();
        if( zenderiaFXManager.InitFxDelegate != null ) zenderiaFXManager.InitFxDelegate( this, false );
    }
    
    /// <summary>
    /// Static, so while it is set every instance's InitFx, IB and IS skip their normal work and
    /// logging.
    /// </summary>
    public static bool IsInitForCollectInformation {get; private set;}
    
    /// <summary>
    /// BinaryName and BinaryData are restored because InitFx may fill in a default name or clear
    /// both on fallback; m_check_binary and m_script are not restored.
    /// </summary>
    public void InitForCollectInformation()
    {
        IsInitForCollectInformation = true;
        string bn = BinaryName;
        TextAsset bd = BinaryData;
        InitFx();
        BinaryName = bn;
        BinaryData = bd;
        IsInitForCollectInformation = false;
    }

    /// <summary>
    /// Last realtimeSinceStartup sample; zero means no sample yet.
    /// </summary>
    private float m_real_time = 0f;
    
    virtual public string[] GetObjectNames() { return null; }
    virtual public string[] GetShaderNames() { return null; }
    virtual public string[] GetTextureNames() { return null; }
    virtual public zenderiaFXSoundInfo[] GetSoundInfos() { return null; }
    virtual public uint GetStamp() { return 0; }
    virtual public string GetName() { return ""; }

    public bool IsEnd() { return m_play_end; }
    public float GetEndFrame() { return m_end_frame; }
    public float GetCurFrame() { return m_cur_frame; }
    public bool IsLoop() { return m_loop; }
    public float GetLoopTopFrame() { return m_loop_top_frame; }
    public float GetLoopLastFrame() { return m_loop_last_frame; }
    public bool IsCull() { return m_cull; }

    public void DestroyImmediate()
    {
        GameObject.DestroyImmediate(gameObject);
    }

    /// <summary>
    /// The query delegate can veto destruction by returning false; without a delegate the object is
    /// destroyed immediately.
    /// </summary>
    public void Destroy()
    {
        if( zenderiaFXManager.QueryDestroyFxDelegate != null && !zenderiaFXManager.QueryDestroyFxDelegate(this) )
        {
            return;
        }
        DestroyImmediate();
    }

    // エフェクトプラグ立ち上がり時にロードしたテクスチャを渡すイベント。
    public class ResourceLoadWork
    {
        public zenderiaFX fx;
        public  Texture[] textures;
        public object user_data;
    }
    private ResourceLoadWork m_res_load_work = null;

    public ResourceLoadWork GetResourceLoadWork(){ return m_res_load_work; }
    public bool IsLoading(){ return m_res_load_work != null; }
    /// <summary>
    /// Does nothing if no load is pending; otherwise starts the plugs and lets LateUpdate run
    /// again.
    /// </summary>
    public void ResourceLoadComplete()
    {
        if( m_res_load_work != null )
        {
            InitPlugs();
            m_res_load_work.fx = null;
            m_res_load_work = null;
        }
    }

    /// <summary>
    /// The effect belongs to at most one list; passing null only removes it from the current one.
    /// </summary>
    public void AddList(List<zenderiaFX> list)
    {
        RemoveList();
        m_fx_list = list;
        if( list != null )
        {
            list.Add(this);
        }
    }
    
    public void RemoveList()
    {
        if( m_fx_list != null )
        {
            m_fx_list.Remove(this);
            m_fx_list = null;
        }
    }

    /// <summary>
    /// Shared culling cache keyed by camera and Time.frameCount; see UpdatePlugs.
    /// </summary>
    private static Camera       _cull_camera = null;
    private static Plane[]      _cull_planes = null;
    private static int          _cull_frame = 0;

    /// <summary>
    /// Static hooks shared by all effects; each handler below does nothing when its delegate is
    /// null.
    /// </summary>
    public delegate void    CallbackFunction(zenderiaFX fx);
    public static CallbackFunction  OnDrawGizmosDelegate = null;
    public static CallbackFunction  OnEnableDelegate = null;
    public static CallbackFunction  OnDisableDelegate = null;
    public static CallbackFunction  OnEditorUpdateDelegate = null;

    void OnDrawGizmos()
    {
        if( OnDrawGizmosDelegate != null ) OnDrawGizmosDelegate(this);
    }

    void OnEnable()
    {
        if( OnEnableDelegate != null ) OnEnableDelegate(this);
    }

    void OnDisable()
    {
        if( OnDisableDelegate != null ) OnDisableDelegate(this);
    }

    /// <summary>
    /// Not a Unity message; it runs only when called.
    /// </summary>
    public void OnEditorUpdate()
    {
        if( OnEditorUpdateDelegate != null ) OnEditorUpdateDelegate(this);
    }

}
}
