/*
 * Turns an effect's binary data into the header fields, name tables, sound infos and plug tree
 * that zenderiaFX plays. IB takes the data set on the effect, or else asks zenderiaFXManager for
 * it by BinaryName. It then reads the data front to back through one zenderiaMemReader: a stamp,
 * the header, res_num name triples, the sound infos, and last the plugs. No read passes an offset,
 * so every pop must come in exactly the order the data was written, and one read out of place
 * shifts everything after it. ReadPlugs calls itself for each plug's children, and ReadWork picks
 * a work class from a leading type byte.
 */
using UnityEngine;

namespace weltador
{
/// <summary>
/// An effect that plays what its binary data describes; README.md gives the layout. An effect
/// class that derives from it and sets m_check_binary plays the binary of its name only when that
/// binary is newer than the class.
/// </summary>
public class zenderiaFXBinary : zenderiaFX
{
    // Order of the work types in the data.
    private enum WORK {
        /// <summary>
        /// The byte stored in the data is the member's position, from 0 to 7, so reordering or
        /// inserting a member changes how existing data reads.
        /// </summary>
        FIX_POS = 0,
        FIX_ROT,
        FIX_SCALE,
        FIX_COLOR,
        LINEAR_POS,
        LINEAR_ROT,
        LINEAR_SCALE,
        LINEAR_COLOR,
    }

    protected   string[]                m_object_names;
    protected   string[]                m_shader_names;
    protected   string[]                m_texture_names;
    protected   zenderiaFXSoundInfo[]   m_sound_infos;

    override public string[] GetObjectNames() { return m_object_names; }
    override public string[] GetShaderNames() { return m_shader_names; }
    override public string[] GetTextureNames() { return m_texture_names; }
    override public zenderiaFXSoundInfo[] GetSoundInfos() { return m_sound_infos; }

    override protected bool IB()
    {
        TextAsset data = BinaryData;
        if( data == null )
        {
            data = zenderiaFXManager.GetBinaryData( BinaryName );
        }
        if( data == null )
        {
            return false;
        }
        zenderiaMemReader r = new zenderiaMemReader( data.bytes );

        // A binary no newer than the class leaves the class's own IS() to run.
        uint stamp = r.popUInt();
        // The stamp is popped whatever the flags, because the header follows it in the data. The
        // check applies only when the class asks for it and the manager allows it. Example: a
        // stamp of 100 against a class stamp of 100 returns false, while 101 goes on to be read.
        if( m_check_binary && zenderiaFXManager.EnableCheckTimestamp && stamp <= GetStamp() )
        {
            return false;
        }

        // Header fields in data order; each flag is one byte where any non-zero value reads as
        // true.
        m_end_frame         = r.popFloat();
        m_loop              = r.popByte() != 0;
        m_loop_top_frame    = r.popFloat();
        m_loop_last_frame   = r.popFloat();
        m_plug_end_wait     = r.popByte() != 0;
        m_render_queue      = r.popInt();
        m_cull_pos          = new Vector3( r.popFloat(), r.popFloat(), r.popFloat() );
        m_cull_radius       = r.popFloat();
        m_extend_pos        = r.popByte() != 0;
        m_extend_rot        = r.popByte() != 0;
        m_extend_scale      = r.popByte() != 0;

        // オブジェクト名、シェーダー名、テクスチャ名。res_idで引く。
        uint res_num = r.popUInt();
        m_object_names  = new string[res_num];
        m_shader_names  = new string[res_num];
        m_texture_names = new string[res_num];
        for( uint i = 0; i < res_num; i++ )
        {
            m_object_names[i]   = r.popString();
            m_shader_names[i]   = r.popString();
            m_texture_names[i]  = r.popString();
        }

        // Every sound entry holds id, ratio, type, loop and volume. Only a 3D one adds the two
        // distances, and a string closes both kinds, so the type must be checked before the rest
        // is read.
        m_sound_infos = new zenderiaFXSoundInfo[r.popUInt()];
        for( int i = 0, n = m_sound_infos.Length; i < n; i++ )
        {
            int     id      = r.popInt();
            float   ratio   = r.popFloat();
            byte    type    = r.popByte();
            bool    loop    = r.popByte() != 0;
            float   volume  = r.popFloat();
            if( type == (byte)zenderiaFXSoundInfo.SOUNDTYPE.ST_3D )
            {
                float distance_min = r.popFloat();
                float distance_max = r.popFloat();
                m_sound_infos[i] = new zenderiaFXSoundInfo( id, ratio, loop, volume, distance_min, distance_max, r.popString() );
            }
            else
            {
                m_sound_infos[i] = new zenderiaFXSoundInfo( id, ratio, loop, volume, r.popString() );
            }
        }

        // Collecting information wants the names alone.
        if( !IsInitForCollectInformation )
        {
            // When collecting information, reading stops after the sound infos and the plug data
            // is left unread.
            m_plugs = ReadPlugs( r );
            m_play_end = false;
        }
        return base.IB();
    }

    private static zenderiaFXPlug[] ReadPlugs( zenderiaMemReader r )
    {
        // One plug is start ratio, end ratio, a loop byte, a bb_type byte, then counted lists of
        // works, objects and triggers, then its child plugs in the same layout. C# evaluates
        // arguments left to right, so ReadPlugs(r) as the last argument reads the children after
        // the triggers, and a child count of 0 ends the recursion.
        zenderiaFXPlug[] plugs = new zenderiaFXPlug[r.popUInt()];
        for( int i = 0, n = plugs.Length; i < n; i++ )
        {
            float   start_ratio = r.popFloat();
            float   end_ratio   = r.popFloat();
            bool    loop        = r.popByte() != 0;
            int     bb_type     = r.popByte();

            zenderiaFXWork[] works = new zenderiaFXWork[r.popUInt()];
            for( int j = 0, m = works.Length; j < m; j++ )
            {
                works[j] = ReadWork( r );
            }
            zenderiaFXObject[] objects = new zenderiaFXObject[r.popUInt()];
            for( int j = 0, m = objects.Length; j < m; j++ )
            {
                // Every object in the data is read as a zenderiaFXTrail and every trigger as a
                // zenderiaFXSoundTrigger, each reading its own bytes from r.
                objects[j] = new zenderiaFXTrail( r, null );
            }
            zenderiaFXTrigger[] triggers = new zenderiaFXTrigger[r.popUInt()];
            for( int j = 0, m = triggers.Length; j < m; j++ )
            {
                triggers[j] = new zenderiaFXSoundTrigger( r );
            }
            plugs[i] = new zenderiaFXPlug( start_ratio, end_ratio, loop, bb_type, works, objects, triggers, ReadPlugs( r ) );
        }
        return plugs;
    }

    // An unknown type gives null.
    private static zenderiaFXWork ReadWork( zenderiaMemReader r )
    {
        // FIX works read one float array and LINEAR works read two. The position, rotation and
        // scale kinds then add a spread array, and the colour kinds do not.
        switch( (WORK)r.popByte() )
        {
        case WORK.FIX_POS:      return new zenderiaFXWorkFixPos( r.popFloatArray(), PopRands( r ) );
        case WORK.FIX_ROT:      return new zenderiaFXWorkFixRot( r.popFloatArray(), PopRands( r ) );
        case WORK.FIX_SCALE:    return new zenderiaFXWorkFixScale( r.popFloatArray(), PopRands( r ) );
        case WORK.FIX_COLOR:    return new zenderiaFXWorkFixColor( r.popFloatArray() );
        case WORK.LINEAR_POS:   return new zenderiaFXWorkLinearPos( r.popFloatArray(), r.popFloatArray(), PopRands( r ) );
        case WORK.LINEAR_ROT:   return new zenderiaFXWorkLinearRot( r.popFloatArray(), r.popFloatArray(), PopRands( r ) );
        case WORK.LINEAR_SCALE: return new zenderiaFXWorkLinearScale( r.popFloatArray(), r.popFloatArray(), PopRands( r ) );
        case WORK.LINEAR_COLOR: return new zenderiaFXWorkLinearColor( r.popFloatArray(), r.popFloatArray() );
        }
        return null;
    }

    // An empty spread means no random.
    private static float[] PopRands( zenderiaMemReader r )
    {
        // Example: a stored length of 0 gives null, while a length of 3 is passed on as read.
        float[] rands = r.popFloatArray();
        return rands.Length > 0 ? rands : null;
    }
}
}
