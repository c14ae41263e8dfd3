/*
 * Drives one node in a tree of timed effect parts, where each node holds works, objects, triggers
 * and child plugs. Init creates a hidden GameObject once, maps the node's start and end fractions
 * onto absolute frames of its parent's span (or of the effect's end frame at the root), then
 * initialises works, children, objects and triggers in a fixed order. Each frame, Update turns the
 * effect's current frame into a 0..1 ratio, runs the works, applies a billboard rotation, combines
 * colour with the parent's real_color, updates and draws objects, recurses into child plugs and
 * finally updates triggers. Children read the parent's start, end and real_color, so a parent
 * always computes these before it calls into its children. OnLooped, OnDestroy and IsActive also
 * walk the whole subtree.
 */
using System;
using UnityEngine;

namespace weltador {

public class zenderiaFXPlug
{
    /// <summary>
    /// Selects the rotation mode used in Update. The constructor casts a plain int to this type
    /// without a range check, so an out-of-range value matches no switch case and leaves the
    /// rotation unchanged.
    /// </summary>
    public enum BBYPE {
        NONE,
        NORMAL,
        LOOK_AT_CAMERA,
        MOVEDIR,
    }
    public Transform transform;
    public   Color   color      = new Color(1,1,1,1);
    /// <summary>
    /// Holds color multiplied down the chain of parent plugs. At the root it is also multiplied by
    /// the effect's BaseColor and the manager's MasterColor.
    /// </summary>
    public   Color   real_color = new Color(1,1,1,1);
    /// <summary>
    /// Used only to detect changes for update_color. Because it starts as white, the first Update
    /// with a white real_color reports no change.
    /// </summary>
    private  Color   m_last_real_color = new Color(1,1,1,1);

    public zenderiaXorShift rand;
    /// <summary>
    /// start and end are absolute frames set by Init, and frame_num is end minus start.
    /// </summary>
    public  float      start;
    public  float      end;
    public  float      frame_num;
    public  bool       enable;
    public  bool       update_color;
    /// <summary>
    /// These hold the constructor's fractions of the parent's span, not frames.
    /// </summary>
    private float      m_start;
    private float      m_end;
    private bool       m_loop;
    private BBYPE      m_bb_type;
    /// <summary>
    /// Set by works through SetWorkRot and applied as a local rotation or combined with the
    /// billboard rotation.
    /// </summary>
    private Quaternion m_work_rot = Quaternion.identity;

    private zenderiaFXWork[]    m_works;
    private zenderiaFXObject[]  m_objects;
    private zenderiaFXTrigger[] m_triggers;
    private zenderiaFXPlug[]    m_plugs;
    private GameObject     m_go;
    private zenderiaFX          m_fx;
    private zenderiaFXPlug      m_parent;
    /// <summary>
    /// float.MaxValue in x marks "not recorded yet" for both vectors.
    /// </summary>
    private Vector3        m_prev_pos;
    private Vector3        m_move_dir;

    private zenderiaFXObject[] GetObjects()
    {
        return m_objects;
    }


    public zenderiaFXPlug(float start_ratio, float end_ratio, bool loop, int bb_type, zenderiaFXWork[] works, zenderiaFXObject[] objects, zenderiaFXTrigger[] triggers, zenderiaFXPlug[] plugs)
    {
        m_start     = start_ratio;
        m_end       = end_ratio;
        m_loop      = loop;
        m_bb_type   = (BBYPE)bb_type;
        m_works     = works;
        m_objects   = objects;
        m_triggers  = triggers;
        m_plugs     = plugs;
        // Uses the sentinel so the first MOVEDIR update only records a position.
        m_prev_pos  = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        m_move_dir  = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
    }

    /// <summary>
    /// Passes 0 as bb_type, which is BBYPE.NONE.
    /// </summary>
    public zenderiaFXPlug(float start_ratio, float end_ratio, bool loop, zenderiaFXWork[] works, zenderiaFXObject[] objects, zenderiaFXTrigger[] triggers, zenderiaFXPlug[] plugs)
        : this(start_ratio, end_ratio, loop, 0, works, objects, triggers, plugs)
    {
    }

    public void Init(zenderiaFX fx, zenderiaFXPlug parent_plug, Transform parent_transform)
    {
        // The GameObject is created only once and kept inactive, so calling Init again reuses it.
        if(m_go == null)
        {
            m_go = new GameObject();
            m_go.SetActive(false);
            m_go.name = "zenderiaFXPlug";
            transform = m_go.transform;
        }
        m_fx = fx;
        rand = fx.GetRand();
        m_parent = parent_plug;
        transform.parent = parent_transform;
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;

        if(parent_plug != null)
        {
            // Example: parent frames 100..200 with fractions 0.25..0.5 give start 125 and end 150.
            float duration = parent_plug.end - parent_plug.start;
            start = duration * m_start + parent_plug.start;
            end   = duration * m_end   + parent_plug.start;
        }
        else
        {
            // Example: an end frame of 60 with fractions 0.5..1 gives frames 30..60.
            float duration = m_fx.GetEndFrame();
            start = duration * m_start;
            end   = duration * m_end;
        }
        frame_num = end - start;

        // InitDown runs before real_color is computed and before children are initialised, so any
        // value it writes to color is reflected in both.
        if(m_works != null)
        {
            for(int i=0, i_max=m_works.Length; i<i_max; i++)
            {
                m_works[i].InitDown(this);
            }
        }
        if(m_parent != null) {
            // The parent set its own real_color before it initialises its children, so this value
            // is current.
            real_color  = color * m_parent.real_color;
        }
        else {
            real_color  = color * m_fx.BaseColor * zenderiaFXManager.MasterColor;
        }
        if(m_plugs != null)
        {
            for(int i=0, i_max=m_plugs.Length; i<i_max; i++)
            {
                m_plugs[i].Init(fx, this, transform);
            }
        }
        // Work Init runs after the child plugs are initialised.
        if(m_works != null)
        {
            for(int i=0, i_max=m_works.Length; i<i_max; i++)
            {
                m_works[i].Init(this);
            }
        }
        // NONE applies the work rotation straight away so objects are initialised with it. The
        // other modes wait for Update.
        if(m_bb_type == BBYPE.NONE) {
            transform.localRotation = m_work_rot;
        }
        if(m_objects != null)
        {
            for(int i=0, i_max=m_objects.Length; i<i_max; i++)
            {
                m_objects[i].Init(fx, this);
            }
        }
        if(m_triggers != null)
        {
            for(int i=0, i_max=m_triggers.Length; i<i_max; i++)
            {
                m_triggers[i].Init(this);
            }
        }
    }

    public bool IsEnable(float frame)
    {
        // A looping plug stays enabled for every frame from start onward. Otherwise both ends are
        // inclusive.
        if(m_loop)
            return frame >= start;

        return start <= frame && frame <= end;
    }

    public bool IsLoop()
    {
        return m_loop;
    }

    public zenderiaFX GetFx()
    {
        return m_fx;
    }

    public void SetWorkRot(ref Quaternion rot)
    {
        m_work_rot = rot;
    }

    public void SetRenderQueue(int render_queue)
    {
        if(m_objects != null)
        {
            for(int i=0, i_max=m_objects.Length; i<i_max; i++)
            {
                m_objects[i].SetRenderQueue(render_queue);
            }
        }
        if(m_plugs != null)
        {
            for(int i=0, i_max=m_plugs.Length; i<i_max; i++)
            {
                m_plugs[i].SetRenderQueue(render_queue);
            }
        }
    }

    public void Update(Camera camera, float elapsed_frame)
    {
        float frame = m_fx.GetCurFrame();
        enable = IsEnable(frame);
        float ratio;
        // A zero span would divide by zero, so the ratio is forced to 0.
        if(end != start) {

            float span = end - start;
            float offset = frame - start;

            // When looping, whole spans are removed so the ratio wraps. Example: start 10, end 30,
            // frame 55 gives offset 45, minus 2*20 leaves 5, so the ratio is 0.25. Without looping,
            // the ratio can fall below 0 or go above 1.
            if(m_loop && offset > span)
                offset -= span * ((int)(offset / span));
            ratio = offset / span;
        }
        else
            ratio = 0;

        // Only the works are gated by enable. Rotation, colour, objects, children and triggers run
        // on every call.
        if(m_works != null && enable)
        {
            for(int i=0, i_max=m_works.Length; i<i_max; i++)
            {
                m_works[i].Update(this, ratio);
            }
        }
        // ビルボード処理
        switch(m_bb_type)
        {
        case BBYPE.NONE:
            transform.localRotation = m_work_rot;
            break;
        case BBYPE.NORMAL:
        {
            var bb_rot = new Quaternion();
            // Faces against the camera's forward vector, so every NORMAL plug gets the same
            // orientation regardless of its position.
            bb_rot.SetLookRotation(-zenderiaFXObject._cam_forward, zenderiaFXObject._cam_up);
            // A unit quaternion with w exactly 1 is the identity, so the multiply is skipped.
            if(m_work_rot.w == 1.0f) {
                transform.rotation = bb_rot;
            }
            else {
                transform.rotation = bb_rot * m_work_rot;
            }
            break;
        }
        case BBYPE.LOOK_AT_CAMERA:
        {
            var bb_rot = new Quaternion();
            // Points forward from the plug toward the camera position.
            bb_rot.SetLookRotation((zenderiaFXObject._cam_pos - transform.position).normalized, zenderiaFXObject._cam_up);
            if(m_work_rot.w == 1.0f) {
                transform.rotation = bb_rot;
            }
            else {
                transform.rotation = bb_rot * m_work_rot;
            }
            break;
        }
        case BBYPE.MOVEDIR:
        {
            Vector3     cur_pos = transform.position;
            // The first call after construction or a loop only records the position.
            if(m_prev_pos.x == float.MaxValue) {
                m_prev_pos = cur_pos;
            }
            else {
                Vector3 dir = cur_pos - m_prev_pos;
                float len = dir.sqrMagnitude;
                // Moves shorter than about 0.0032 units keep the old direction and leave
                // m_prev_pos in place, so slow motion adds up. Example: at 0.002 units per frame,
                // the distance is 0.004 after two frames and the direction updates.
                if(len > 0.00001f)
                {
                    m_move_dir = dir / (float)Math.Sqrt(len);
                    m_prev_pos = cur_pos;
                }
            }
            Vector3 dest_dir;
            if(m_move_dir.x != float.MaxValue) {
                dest_dir = m_move_dir;
            }
            else {
                // Falls back to the current forward vector until a movement direction is known.
                dest_dir = transform.forward;
            }
            var bb_rot = new Quaternion();
            bb_rot.SetLookRotation(dest_dir, zenderiaFXObject._cam_up);
            if(m_work_rot.w == 1.0f) {
                transform.rotation = bb_rot;
            }
            else {
                transform.rotation = bb_rot * m_work_rot;
            }
            break;
        }
        } // switch
        // カラーの計算
        if(m_parent != null) {
            real_color  = color * m_parent.real_color;
        }
        else {
            real_color  = color * m_fx.BaseColor * zenderiaFXManager.MasterColor;
        }
        // Exact comparison means update_color is true only on frames where real_color differs from
        // the last recorded value.
        if( m_last_real_color.r != real_color.r ||
            m_last_real_color.g != real_color.g ||
            m_last_real_color.b != real_color.b ||
            m_last_real_color.a != real_color.a )
        {
            update_color = true;
            m_last_real_color = real_color;
        }
        else {
            update_color = false;
        }
        // オブジェクトの計算
        if(m_objects != null)
        {
            for(int i=0, i_max=m_objects.Length; i<i_max; i++)
            {
                var obj = m_objects[i];
                obj.Update(camera, elapsed_frame);
                // Objects are always updated but drawn only when there are no invisible flags on
                // the effect or the manager and the effect is not culled.
                if(m_fx.InvisibleFlags == 0 && zenderiaFXManager.MasterInvisibleFlags == 0 && !m_fx.IsCull())
                    obj.Draw(camera);
            }
        }
        // 再帰的にUpdateを呼ぶ
        if(m_plugs != null)
        {
            // Children run after this plug's colour and transform are set, so they read this
            // frame's values.
            for(int i=0, i_max=m_plugs.Length; i<i_max; i++)
            {
                m_plugs[i].Update(camera, elapsed_frame);
            }
        }
        // トリガーの更新
        if(m_triggers != null)
        {
            for(int i=0, i_max=m_triggers.Length; i<i_max; i++)
            {
                // Triggers get the same ratio as the works, including wrapped loop ratios.
                m_triggers[i].Update(this, ratio);
            }
        }
    }

    // シーンがループした時に呼ばれる
    public void OnLooped()
    {
        if(m_plugs != null)
        {
            for(int i=0, i_max=m_plugs.Length; i<i_max; i++)
            {
                m_plugs[i].OnLooped();
            }
        }
        if(m_works != null)
        {
            for(int i=0, i_max=m_works.Length; i<i_max; i++)
            {
                // Works are re-run with Init, not InitDown, so the start and end frames stay as
                // they were.
                m_works[i].Init(this);
            }
        }
        if(m_objects != null)
        {
            for(int i=0, i_max=m_objects.Length; i<i_max; i++)
            {
                m_objects[i].OnLooped();
            }
        }
        if(m_triggers != null)
        {
            float ratio;
            if(end != start) {
                // Gives where the loop's top frame falls in this plug's span. Example: span 10..30
                // with loop top 20 gives 0.5.
                ratio = (m_fx.GetLoopTopFrame() - start) / (end - start);
            }
            else {
                ratio = 0f;
            }
            for(int i=0, i_max=m_triggers.Length; i<i_max; i++)
            {
                m_triggers[i].OnLooped(ratio);
            }
        }
        // Resetting the sentinels makes MOVEDIR rebuild its direction from scratch after a loop.
        m_prev_pos = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        m_move_dir = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
    }

    public void OnDestroy()
    {
        if(m_plugs != null)
        {
            for(int i=0, i_max=m_plugs.Length; i<i_max; i++)
            {
                m_plugs[i].OnDestroy();
            }
        }
        if(m_objects != null)
        {
            for(int i=0, i_max=m_objects.Length; i<i_max; i++)
            {
                m_objects[i].OnDestroy();
            }
        }
    }

    /// <summary>
    /// Reports true if any descendant plug or object is active. This plug's own enable flag is not
    /// considered.
    /// </summary>
    public bool IsActive()
    {
        // 親子関係を持つものはキープ
        if(m_plugs != null)
        {
            for(int i=0, i_max=m_plugs.Length; i<i_max; i++)
            {
                if(m_plugs[i].IsActive())
                    return true;
            }
        }
        // 再生中のオブジェクトがあるかどうかもチェック
        if(m_objects != null)
        {
            for(int i=0, i_max=m_objects.Length; i<i_max; i++)
            {
                if(m_objects[i].IsActive())
                    return true;
            }
        }
        return false;
    }
}

} // namespace
