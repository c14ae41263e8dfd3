/*
 * Renders a ribbon trail. Points are emitted from a plug at a fixed cycle, aged each frame and
 * dropped once their age reaches life, and the surviving list, oldest first, is rebuilt on every
 * update into quads with interpolated width, color and UVs. Emit can insert spline points through
 * Complement so that fast motion stays smooth. The trail either runs on its own plug (Init,
 * Update, Draw) or as a particle child. In that case CI clones an instance that shares the sample
 * object's vertex, UV and color arrays, CA appends each child's quads at the sample's m_child_pi,
 * and CSA draws the combined mesh.
 */
using weltador;
using UnityEngine;
using System;
using System.Collections.Generic;


namespace weltador
{
    public class zenderiaFXTrail : zenderiaFXObject
    {
        /// <summary>
        /// Bit flags shared by every trail. Bit 1 makes IsDraw wait for three points while
        /// complementing, and bit 2 makes Emit also complement the first segment when only two
        /// points exist. AddPkt tests for the exact value 1, so only that value makes it skip the
        /// oldest point and require three.
        /// </summary>
        public static int ComplementMode = 3;
        
        /// <summary>
        /// Configuration of one trail, filled by a constructor and only read afterwards. CI hands
        /// this same instance to every clone, so a change here reaches all of them.
        /// </summary>
        private class zenderiaFXTrailParam
        {
            /// <summary>
            /// DEFAULT spans from the plug along its up vector by width. TARGET spans from the plug
            /// to m_target, so its width comes from the distance. For any other value, Emit adds
            /// nothing.
            /// </summary>
            public enum TRAIL {
                DEFAULT	= 0,	//!<	デフォルト
                TARGET,			//!<	ターゲット
                MAX				//!<	（制限値）
            }
            
            /// <summary>
            /// Bits tested against flags. CENTER centers the ribbon on the point (not for TARGET),
            /// and BILLBOARD recomputes each edge direction to face the camera. EXTEND_SCALE
            /// multiplies widths and distances by the average plug scale, and REV_X / REV_Y mirror
            /// the texture rect.
            /// </summary>
            public enum FLAG {
                CENTER		= (1 << 0),	//!<	中心座標発生
                BILLBOARD	= (1 << 1),	//!<	ビルボード
                EXTEND_SCALE= (1 << 2),	//!<	プラグのスケール値で拡大する
                REV_X		= (1 << 4),	//!<	X方向反転
                REV_Y		= (1 << 5),	//!<	Y方向反転
            }
            
            /// <summary>
            /// FIT maps u by each point's normalized position along the trail and DEFAULT by its
            /// age over life. TILE gives every segment the whole rect.
            /// </summary>
            public enum UV_TYPE {
                DEFAULT	= 0,	//!<	デフォルト
                TILE,			//!<	タイル
                FIT,			//!<	フィット（画像を軌跡に沿って表示）
                MAX				//!<	（制限値）
            }
            
            /// <summary>
            /// DISTANCE inserts about one point per complement_param of distance, at most 20 per
            /// segment. DIV_NUM inserts complement_param points per segment. Three of the
            /// constructors turn a zero complement_param into NONE.
            /// </summary>
            public enum COMPLEMENT_TYPE {
                NONE = 0,		//!<	補完なし
                DISTANCE,		//!<	距離で間隔調整
                DIV_NUM,		//!<	個数指定
                MAX				//!<	（制限値）
            }
            
            public int					blend_type;
            /// <summary>
            /// Four key colors along the trail, from the newest end (0) to the oldest (3). fade_in
            /// and fade_out are the normalized positions where color[1] and color[2] are reached.
            /// </summary>
            public Color[]				color = new Color[4];
            public TRAIL				trail_type;
            public UV_TYPE				uv_type;
            public COMPLEMENT_TYPE		complement;
            public uint 				flags;
            /// <summary>
            /// Emission interval, in the same units as the frame counts passed to Update. With zero
            /// or less, Update neither ages nor emits.
            /// </summary>
            public float 				cycle;
            /// <summary>
            /// Age at which a point is removed. AddPkt also divides by it for DEFAULT UVs.
            /// </summary>
            public float 				life;
            /// <summary>
            /// A new point closer than this (times the average scale) to the last real point is not
            /// added.
            /// </summary>
            public float				min_dist;
            public float				fade_in;
            public float				fade_out;
            /// <summary>
            /// width is the edge length at emission and last_width the length reached at the oldest
            /// end, and AddPkt blends between them. For TARGET, the ratio last_width / width scales
            /// the distance instead.
            /// </summary>
            public float				width;
            public float				last_width;
            public float				complement_param;
            /// <summary>
            /// Offset and size of the texture sub-rectangle that the trail maps onto, in the units
            /// of the default 0, 0, 1, 1.
            /// </summary>
            public zenderiaRectF				src_uv;
            /// <summary>
            /// Texture scroll speed. InitBase converts it into a per-frame step.
            /// </summary>
            public Vector2				uv_scroll;
            public int					addr_mode_u;
            public int					addr_mode_v;
        }
        
        /// <summary>
        /// One sample of the trail. pos is the ribbon's base point and dir the unit direction its
        /// edge extends along. len is the edge length before width blending and elapsed is the age.
        /// is_complement marks points inserted by Complement, which Emit skips when looking for
        /// real points to interpolate through.
        /// </summary>
        public class zenderiaFXTrailPoint
        {
            public Vector3	pos;
            public Vector3	dir;
            public float	len;
            public float	elapsed;
            public bool		is_complement;
        }
        
        zenderiaFXTrailParam						m_param;
        /// <summary>
        /// Time accumulated toward the next emission. ApplyFrame keeps only the remainder after a
        /// successful Emit.
        /// </summary>
        float								m_elapsed_time;
        /// <summary>
        /// Points ordered oldest first. Emit appends at the end and ApplyFrame removes from the
        /// front, so ages decrease from First to Last.
        /// </summary>
        LinkedList<zenderiaFXTrailPoint>			m_trail_list = new LinkedList<zenderiaFXTrailPoint>();
        /// <summary>
        /// Point a TARGET trail reaches toward. CUD sets it to the root plug position.
        /// </summary>
        Vector3								m_target = Vector3.zero;
        /// <summary>
        /// Per-frame scroll step from InitBase.
        /// </summary>
        Vector2								m_scroll_param = Vector2.zero;
        /// <summary>
        /// Accumulated UV scroll, kept in (-1, 1) by ApplyFrame.
        /// </summary>
        Vector2								m_scroll = Vector2.zero;
        /// <summary>
        /// Point capacity passed to CreateMesh. CSI multiplies it by the child count.
        /// </summary>
        int									m_max_trail;
        /// <summary>
        /// Maximum number of points in m_trail_list, set to the single-trail capacity by InitBase.
        /// </summary>
        int									m_limit_trail;
        
        /// <summary>
        /// Used by CI, which fills the fields itself. m_param stays null until then.
        /// </summary>
        public zenderiaFXTrail() {}
        
        /// <summary>
        /// Builds a trail with default colors and UVs. color[1] and color[2] are opaque white. The
        /// end colors color[0] and color[3] equal them when there is no fade (fade_in 0, fade_out
        /// 1) or blend_type is 0. Otherwise they become transparent white for blend_type 1 and
        /// transparent black for any other blend_type.
        /// </summary>
        public zenderiaFXTrail(
            int			res_id,
            int			blend_type,
            int			trail_type,
            uint 		flags,
            float 		cycle,
            float 		life,
            float		fade_in,
            float		fade_out,
            float		width,
            int			uv_type,
            int			complement,
            float		complement_param
        ) : base(res_id)
        {
            m_param = new zenderiaFXTrailParam();
            
            m_param.blend_type = blend_type;
            m_param.trail_type = (zenderiaFXTrailParam.TRAIL)trail_type;
            m_param.flags = flags;
            m_param.cycle = cycle;
            m_param.life = life;
            m_param.fade_in = fade_in;
            m_param.fade_out = fade_out;
            m_param.width = width;
            m_param.uv_type = (zenderiaFXTrailParam.UV_TYPE)uv_type;
            m_param.complement = (zenderiaFXTrailParam.COMPLEMENT_TYPE)complement;
            m_param.complement_param = complement_param;
            
            m_param.color[1] = new Color(1,1,1,1);
            m_param.color[2] = m_param.color[1];
            
            // && binds before ||, so this reads (fade_in == 0 && fade_out == 1) || blend_type ==
            // 0.
            if(fade_in == 0 && fade_out == 1 || blend_type == 0) {
                m_param.color[0] = m_param.color[1];
            }
            else if(blend_type == 1) {
                m_param.color[0] = new Color(1,1,1,0);
            }
            else {
                m_param.color[0] = new Color(0,0,0,0);
            }
            
            m_param.color[3] = m_param.color[0];
            
            // Same width at both ends, so for DEFAULT trails AddPkt keeps the width constant along
            // the ribbon.
            m_param.last_width = width;
            m_param.src_uv = new zenderiaRectF(0, 0, 1, 1);
            m_param.uv_scroll = Vector2.zero;
            m_param.addr_mode_u = 1;
            m_param.addr_mode_v = 1;
            
            // Default minimum spacing between emitted points, scaled by ave_scale in Emit.
            m_param.min_dist = 0.05f;
            
            // A zero complement_param would divide by zero in Complement's DISTANCE count and
            // would insert no points for DIV_NUM, so complementing is switched off.
            if(m_param.complement_param == 0) {
                m_param.complement = zenderiaFXTrailParam.COMPLEMENT_TYPE.NONE;
            }
        }
        
        /// <summary>
        /// Like the first constructor, but colors, UV rect, scroll, address modes and last_width
        /// come from the caller. min_dist is still fixed at 0.05.
        /// </summary>
        public zenderiaFXTrail(
            int			res_id,
            int			blend_type,
            int			trail_type,
            uint 		flags,
            float 		cycle,
            float 		life,
            float		fade_in,
            float		fade_out,
            float		width,
            int			uv_type,
            int			complement,
            float		complement_param,
            float		last_width,
            float		color0_r,
            float		color0_g,
            float		color0_b,
            float		color0_a,
            float		color1_r,
            float		color1_g,
            float		color1_b,
            float		color1_a,
            float		color2_r,
            float		color2_g,
            float		color2_b,
            float		color2_a,
            float		color3_r,
            float		color3_g,
            float		color3_b,
            float		color3_a,
            float		src_uv_x,
            float		src_uv_y,
            float		src_uv_w,
            float		src_uv_h,
            float		uv_scroll_x,
            float		uv_scroll_y,
            int			addr_mode_u,
            int			addr_mode_v
        ) : base(res_id)
        {
            m_param = new zenderiaFXTrailParam();
            
            m_param.blend_type = blend_type;
            m_param.trail_type = (zenderiaFXTrailParam.TRAIL)trail_type;
            m_param.flags = flags;
            m_param.cycle = cycle;
            m_param.life = life;
            m_param.fade_in = fade_in;
            m_param.fade_out = fade_out;
            m_param.width = width;
            m_param.uv_type = (zenderiaFXTrailParam.UV_TYPE)uv_type;
            m_param.complement = (zenderiaFXTrailParam.COMPLEMENT_TYPE)complement;
            m_param.complement_param = complement_param;
            m_param.last_width = last_width;
            
            // Each Color element starts as all zeros, so every channel is set explicitly.
            m_param.color[0].r = color0_r;
            m_param.color[0].g = color0_g;
            m_param.color[0].b = color0_b;
            m_param.color[0].a = color0_a;
            m_param.color[1].r = color1_r;
            m_param.color[1].g = color1_g;
            m_param.color[1].b = color1_b;
            m_param.color[1].a = color1_a;
            m_param.color[2].r = color2_r;
            m_param.color[2].g = color2_g;
            m_param.color[2].b = color2_b;
            m_param.color[2].a = color2_a;
            m_param.color[3].r = color3_r;
            m_param.color[3].g = color3_g;
            m_param.color[3].b = color3_b;
            m_param.color[3].a = color3_a;
            
            m_param.src_uv.x = src_uv_x;
            m_param.src_uv.y = src_uv_y;
            m_param.src_uv.w = src_uv_w;
            m_param.src_uv.h = src_uv_h;
            
            m_param.uv_scroll.x = uv_scroll_x;
            m_param.uv_scroll.y = uv_scroll_y;
            
            m_param.addr_mode_u = addr_mode_u;
            m_param.addr_mode_v = addr_mode_v;
            
            m_param.min_dist = 0.05f;
            
            if(m_param.complement_param == 0) {
                m_param.complement = zenderiaFXTrailParam.COMPLEMENT_TYPE.NONE;
            }
        }
        
        /// <summary>
        /// Also takes min_dist. This one applies complement exactly as given.
        /// </summary>
        public zenderiaFXTrail(
            int			res_id,
            int			blend_type,
            int			trail_type,
            uint 		flags,
            float 		cycle,
            float 		life,
            float		min_dist,
            float		fade_in,
            float		fade_out,
            float		width,
            int			uv_type,
            int			complement,
            float		complement_param,
            float		last_width,
            float		color0_r,
            float		color0_g,
            float		color0_b,
            float		color0_a,
            float		color1_r,
            float		color1_g,
            float		color1_b,
            float		color1_a,
            float		color2_r,
            float		color2_g,
            float		color2_b,
            float		color2_a,
            float		color3_r,
            float		color3_g,
            float		color3_b,
            float		color3_a,
            float		src_uv_x,
            float		src_uv_y,
            float		src_uv_w,
            float		src_uv_h,
            float		uv_scroll_x,
            float		uv_scroll_y,
            int			addr_mode_u,
            int			addr_mode_v
        ) : base(res_id)
        {
            m_param = new zenderiaFXTrailParam();
            
            m_param.blend_type = blend_type;
            m_param.trail_type = (zenderiaFXTrailParam.TRAIL)trail_type;
            m_param.flags = flags;
            m_param.cycle = cycle;
            m_param.life = life;
            m_param.min_dist = min_dist;
            m_param.fade_in = fade_in;
            m_param.fade_out = fade_out;
            m_param.width = width;
            m_param.uv_type = (zenderiaFXTrailParam.UV_TYPE)uv_type;
            m_param.complement = (zenderiaFXTrailParam.COMPLEMENT_TYPE)complement;
            m_param.complement_param = complement_param;
            m_param.last_width = last_width;
            
            m_param.color[0].r = color0_r;
            m_param.color[0].g = color0_g;
            m_param.color[0].b = color0_b;
            m_param.color[0].a = color0_a;
            m_param.color[1].r = color1_r;
            m_param.color[1].g = color1_g;
            m_param.color[1].b = color1_b;
            m_param.color[1].a = color1_a;
            m_param.color[2].r = color2_r;
            m_param.color[2].g = color2_g;
            m_param.color[2].b = color2_b;
            m_param.color[2].a = color2_a;
            m_param.color[3].r = color3_r;
            m_param.color[3].g = color3_g;
            m_param.color[3].b = color3_b;
            m_param.color[3].a = color3_a;
            
            m_param.src_uv.x = src_uv_x;
            m_param.src_uv.y = src_uv_y;
            m_param.src_uv.w = src_uv_w;
            m_param.src_uv.h = src_uv_h;
            
            m_param.uv_scroll.x = uv_scroll_x;
            m_param.uv_scroll.y = uv_scroll_y;
            
            m_param.addr_mode_u = addr_mode_u;
            m_param.addr_mode_v = addr_mode_v;
        }
        
        /// <summary>
        /// Reads the parameters from a binary record for a trail used as a particle child of work.
        /// Each pop advances the reader, so the calls must stay in exactly this order and width: a
        /// uint resource id, six bytes, two ignored bytes, a uint of flags, then floats.
        /// </summary>
        public zenderiaFXTrail(zenderiaMemReader r, zenderiaFXParticle2ChildWork work)
        {
            m_p2child_work = work;
            
            // There is no base(res_id) call here, so the id read first is set through SetResID.
            int res_id = (int)r.popUInt();
            SetResID(res_id);
            
            m_param = new zenderiaFXTrailParam();
            
            m_param.trail_type = (zenderiaFXTrailParam.TRAIL)r.popByte();
            m_param.uv_type = (zenderiaFXTrailParam.UV_TYPE)r.popByte();
            m_param.complement = (zenderiaFXTrailParam.COMPLEMENT_TYPE)r.popByte();
            m_param.blend_type = r.popByte();
            m_param.addr_mode_u = r.popByte();
            m_param.addr_mode_v = r.popByte();
            // Two bytes are read and discarded so that the following uint and floats are read from
            // the right position.
            r.popByte();
            r.popByte();
            m_param.flags = r.popUInt();
            m_param.cycle = r.popFloat();
            m_param.life = r.popFloat();
            m_param.min_dist = r.popFloat();
            m_param.fade_in = r.popFloat();
            m_param.fade_out = r.popFloat();
            m_param.complement_param = r.popFloat();
            m_param.width = r.popFloat();
            m_param.last_width = r.popFloat();
            
            m_param.color[0].r = r.popFloat();
            m_param.color[0].g = r.popFloat();
            m_param.color[0].b = r.popFloat();
            m_param.color[0].a = r.popFloat();
            m_param.color[1].r = r.popFloat();
            m_param.color[1].g = r.popFloat();
            m_param.color[1].b = r.popFloat();
            m_param.color[1].a = r.popFloat();
            m_param.color[2].r = r.popFloat();
            m_param.color[2].g = r.popFloat();
            m_param.color[2].b = r.popFloat();
            m_param.color[2].a = r.popFloat();
            m_param.color[3].r = r.popFloat();
            m_param.color[3].g = r.popFloat();
            m_param.color[3].b = r.popFloat();
            m_param.color[3].a = r.popFloat();

            m_param.src_uv.x = r.popFloat();
            m_param.src_uv.y = r.popFloat();
            m_param.src_uv.w = r.popFloat();
            m_param.src_uv.h = r.popFloat();

            m_param.uv_scroll.x = r.popFloat();
            m_param.uv_scroll.y = r.popFloat();
            
            // As in the other constructors, a zero complement_param turns complementing off.
            if(m_param.complement_param == 0) {
                m_param.complement = zenderiaFXTrailParam.COMPLEMENT_TYPE.NONE;
            }
        }
        
        /// <summary>
        /// Rebuilds this trail's quads in the vertex, color and UV arrays. It walks the points from
        /// oldest to newest, computes an edge (two vertices) and a color for each point, and writes
        /// one four-vertex quad between each consecutive pair. Returns 0 without writing when too
        /// few points exist, otherwise 1. Five points give 16 vertices, or 12 when ComplementMode
        /// is 1.
        /// </summary>
        int AddPkt()
        {
            // _camera supplies the view direction used by BILLBOARD.
            Camera camera = _camera;

            if(ComplementMode == 1) {
                if(m_trail_list.Count < 3) {
                    return 0;
                }
            }
            else {
                if(m_trail_list.Count < 2) {
                    return 0;
                }
            }
            
            int					vert_idx;
            int					max_poly_idx;
            Vector3				plug_pos;
            Color				plug_color;
            zenderiaFXObject			sample = null;
            
            // A standalone trail writes from vertex 0 of its own arrays. A child writes into the
            // sample's shared arrays starting at m_child_pi, after the quads of children handled
            // earlier.
            if(m_p2child_plug == null) {
                plug_pos = m_plug.transform.position;
                plug_color = m_plug.real_color;
                vert_idx = 0;
                max_poly_idx = m_max_poly_idx;
            }
            else {
                // Children place vertices relative to the root plug, which is the origin CSA draws
                // at.
                plug_pos = m_p2child_work.root.m_plug.transform.position;
                plug_color = m_p2child_plug.color;
                sample = m_p2child_work.sample;
                vert_idx = sample.m_child_pi;
                // Another child may have grown the sample's buffers since this one copied them.
                m_verts = sample.m_verts;
                m_uvs = sample.m_uvs;
                m_colors = sample.m_colors;
                max_poly_idx = sample.m_max_poly_idx;
            }
            
            Vector2				tl = Vector2.zero;
            Vector2				br = Vector2.zero;
            // inv_life and inv_len turn ages into 0..1 fractions. len below is 0 at the newest
            // point and 1 at the oldest: with ages from 10 (oldest) to 2 (newest), a point aged 6
            // gets (6 - 2) / 8 = 0.5.
            float				inv_life = 1 / m_param.life;
            float				min_elapsed = m_trail_list.Last.Value.elapsed;
            float				inv_len = 1 / (m_trail_list.First.Value.elapsed - min_elapsed);
            LinkedListNode<zenderiaFXTrailPoint>	n = m_trail_list.First;
            
            // When ComplementMode is exactly 1, the oldest point is left out of the mesh, although
            // inv_len above still counts it.
            if(ComplementMode == 1) {
                n = n.Next;
            }
            
            LinkedListNode<zenderiaFXTrailPoint>	n_next = n.Next;
            zenderiaFXTrailPoint		pkt_last;
            zenderiaFXTrailPoint		pkt_head = n.Value;
            
            // Texture rect for the whole trail: the unit rect shifted by scroll and the src_uv
            // offset, then scaled by the src_uv size.
            zenderiaRectF			vt_uv = new zenderiaRectF(0, 0, 1, 1);
            
            vt_uv.x += m_scroll.x;
            vt_uv.y += m_scroll.y;
            vt_uv.x += m_param.src_uv.x;
            vt_uv.y += m_param.src_uv.y;
            vt_uv.w *= m_param.src_uv.w;
            vt_uv.h *= m_param.src_uv.h;
            
            // Removes whole multiples of 2 from the offset, truncating toward zero, so it stays
            // within (-2, 2). For example, 3.3 becomes 3.3 - 2 = 1.3, and -5.1 becomes -5.1 + 4 =
            // -1.1.
            vt_uv.x -= (int)(vt_uv.x * 0.5f) * 2;
            vt_uv.y -= (int)(vt_uv.y * 0.5f) * 2;
            
            // Mirroring moves the origin to the far edge and negates the size, so u runs from x +
            // w back to x.
            if((m_param.flags & (int)zenderiaFXTrailParam.FLAG.REV_X) != 0) {
                vt_uv.x += vt_uv.w;
                vt_uv.w = -vt_uv.w;
            }
            
            if((m_param.flags & (int)zenderiaFXTrailParam.FLAG.REV_Y) != 0) {
                vt_uv.y += vt_uv.h;
                vt_uv.h = -vt_uv.h;
            }
            
            // tmp_uv is the rect for one segment. TILE never changes it, so every segment maps the
            // whole rect.
            zenderiaRectF			tmp_uv = vt_uv;
            
            float				last_phase;
            // phase is age over life, used for DEFAULT UVs.
            float				phase = pkt_head.elapsed * inv_life;
            float				len = (pkt_head.elapsed - min_elapsed) * inv_len;
            // BILLBOARD replaces each stored dir with the cross product of the segment and the
            // camera's forward vector. The edge then lies across both the trail and the line of
            // sight, so the ribbon faces the camera. This overwrites dir on the points in the
            // list.
            bool				use_dir = (m_param.flags & (int)zenderiaFXTrailParam.FLAG.BILLBOARD) != 0;
            Vector3				up = camera.transform.forward;
            
            // The first point has no predecessor, so its direction uses the segment toward the
            // next point.
            if(use_dir) {
                zenderiaFXTrailPoint	pkt = n.Value;
                zenderiaFXTrailPoint	pkt_next = n_next.Value;
                
                float		vx, vy, vz;
                
                vx = pkt_next.pos.x - pkt.pos.x;
                vy = pkt_next.pos.y - pkt.pos.y;
                vz = pkt_next.pos.z - pkt.pos.z;
                
                pkt.dir.x = vy * up.z - up.y * vz;
                pkt.dir.y = vz * up.x - up.z * vx;
                pkt.dir.z = vx * up.y - up.x * vy;
                pkt.dir.Normalize();
            }
            
            // CENTER spreads the edge to both sides of pos. TARGET trails always start at pos.
            bool			use_margin = (m_param.flags & (int)zenderiaFXTrailParam.FLAG.CENTER) != 0 && m_param.trail_type != zenderiaFXTrailParam.TRAIL.TARGET;
            float			width;
            
            // width is the edge length to reach at the oldest end. Non-TARGET trails use
            // last_width, halved under CENTER to match the halving of len in Emit. TARGET scales
            // the first point's distance by last_width / width: a distance of 4 with width 2 and
            // last_width 1 gives 2.
            if(m_param.trail_type != zenderiaFXTrailParam.TRAIL.TARGET) {
                width = m_param.last_width;
                if(use_margin) {
                    width *= 0.5f;
                }
            }
            else {
                if(m_param.width != 0) {
                    width = pkt_head.len * (m_param.last_width / m_param.width);
                }
                else {
                    width = pkt_head.len * m_param.last_width;
                }
            }
            
            // Same average scale that Emit applies to len, so a constant width stays constant.
            // This is the three-axis average of lossyScale, or the x/y average of the child plug's
            // scale when the child parameters also set EXTEND_SCALE.
            if((m_param.flags & (int)zenderiaFXTrailParam.FLAG.EXTEND_SCALE) != 0) {
                if(m_p2child_work == null) {
                    Vector3	scl = m_plug.transform.lossyScale;
                    
                    width *= (scl.x + scl.y + scl.z) / 3;
                }
                else {
                    if((m_p2child_work.param.flags & (uint)zenderiaFXParticle2ChildParam.FLAG.EXTEND_SCALE) != 0) {
                        Vector3	scl = m_p2child_plug.scale;
                        
                        width *= (scl.x + scl.y) / 2;
                    }
                    else {
                        Vector3	scl = m_p2child_work.root.m_plug.transform.lossyScale;
                        
                        width *= (scl.x + scl.y + scl.z) / 3;
                    }
                }
            }
            
            // Blending is skipped when the first point's len already equals the target width.
            bool			is_change_width = pkt_head.len != width;
            
            Vector3[]			v = new Vector3[4];
            float				w = pkt_head.len;
            
            // Linear blend from the point's own len at position 0 (newest) to width at position 1
            // (oldest). A len of 1, width 0.2 and position 0.5 give (0.2 - 1) * 0.5 + 1 = 0.6.
            if(is_change_width) {
                w = (width - w) * len + w;
            }
            
            // A centered edge runs from pos - dir*w to pos + dir*w, so w acts as a half width.
            // Otherwise the edge runs from pos to pos + dir*w.
            if(use_margin) {
                float		vx = pkt_head.dir.x * w;
                float		vy = pkt_head.dir.y * w;
                float		vz = pkt_head.dir.z * w;
                
                v[0].x = pkt_head.pos.x - vx;
                v[0].y = pkt_head.pos.y - vy;
                v[0].z = pkt_head.pos.z - vz;
                v[1].x = pkt_head.pos.x + vx;
                v[1].y = pkt_head.pos.y + vy;
                v[1].z = pkt_head.pos.z + vz;
            }
            else {
                v[0] = pkt_head.pos;
                v[1].x = pkt_head.pos.x + pkt_head.dir.x * w;
                v[1].y = pkt_head.pos.y + pkt_head.dir.y * w;
                v[1].z = pkt_head.pos.z + pkt_head.dir.z * w;
            }
            
            Color[]			c= new Color[4];
            
            // Key colors are tinted by the plug's color. cb0, cb1 and cb2 are the steps between
            // consecutive keys.
            Color	c0 = m_param.color[0] * plug_color;
            Color	c1 = m_param.color[1] * plug_color;
            Color	c2 = m_param.color[2] * plug_color;
            Color	c3 = m_param.color[3] * plug_color;
            
            Color	cb0 = c1 - c0;
            Color	cb1 = c2 - c1;
            Color	cb2 = c3 - c2;
            
            float	fade_in = m_param.fade_in;
            float	fade_out = m_param.fade_out;
            // Reciprocal lengths of the three ranges [0, fade_in], [fade_in, fade_out] and
            // [fade_out, 1]. A zero-length range gets 0 (1 for the last range) instead of a
            // division by zero.
            float	rate0 = fade_in != 0 ? 1 / fade_in : 0;
            float	d_fade = fade_out - fade_in;
            float	rate1 = d_fade != 0 ? 1 / d_fade : 0;
            float	d_fade2 = 1 - fade_out;
            float	rate2 = d_fade2 != 0 ? 1 / d_fade2 : 1;
            
            // Channels that are equal across all four keys skip blending. If no channel changes,
            // every vertex gets c0.
            bool	is_change_r = c0.r != c1.r || c1.r != c2.r || c2.r != c3.r;
            bool	is_change_g = c0.g != c1.g || c1.g != c2.g || c2.g != c3.g;
            bool	is_change_b = c0.b != c1.b || c1.b != c2.b || c2.b != c3.b;
            bool	is_change_a = c0.a != c1.a || c1.a != c2.a || c2.a != c3.a;
            bool	is_change_color = is_change_r || is_change_g || is_change_b || is_change_a;
            
            Color	tmp_color = c0;
            float	f1;
            
            c[0] = tmp_color;
            
            // Picks the range that contains len and blends its two keys. With fade_in 0.2,
            // fade_out 0.8 and len 0.5, the middle range gives f1 = 0.3 / 0.6 = 0.5, halfway from
            // color[1] to color[2].
            if(is_change_color) {
                if(len <= fade_in) {
                    f1 = len * rate0;
                    
                    if(is_change_a) {
                        c[0].a = cb0.a * f1 + c0.a;
                    }
                    
                    if(is_change_r) {
                        c[0].r = cb0.r * f1 + c0.r;
                    }
                    
                    if(is_change_g) {
                        c[0].g = cb0.g * f1 + c0.g;
                    }
                    
                    if(is_change_b) {
                        c[0].b = cb0.b * f1 + c0.b;
                    }
                }
                else if(len <= fade_out) {
                    f1 = (len - fade_in) * rate1;
                    
                    if(is_change_a) {
                        c[0].a = cb1.a * f1 + c1.a;
                    }
                    
                    if(is_change_r) {
                        c[0].r = cb1.r * f1 + c1.r;
                    }
                    
                    if(is_change_g) {
                        c[0].g = cb1.g * f1 + c1.g;
                    }
                    
                    if(is_change_b) {
                        c[0].b = cb1.b * f1 + c1.b;
                    }
                }
                else {
                    f1 = (len - fade_out) * rate2;
                    
                    if(is_change_a) {
                        c[0].a = cb2.a * f1 + c2.a;
                    }
                    
                    if(is_change_r) {
                        c[0].r = cb2.r * f1 + c2.r;
                    }
                    
                    if(is_change_g) {
                        c[0].g = cb2.g * f1 + c2.g;
                    }
                    
                    if(is_change_b) {
                        c[0].b = cb2.b * f1 + c2.b;
                    }
                }
            }
            
            // Each pass moves one point newer. The edge and color of the previous point become
            // v[2], v[3] and c[2], c[3], and those of the current point become v[0], v[1] and
            // c[0], c[1], together forming one quad.
            while(n_next != null) {
                pkt_last = pkt_head;
                pkt_head = n_next.Value;
                last_phase = phase;
                phase = pkt_head.elapsed * inv_life;
                len = (pkt_head.elapsed - min_elapsed) * inv_len;
                
                // FIT spans the segment between the two points' normalized positions, so the
                // texture stretches once over the whole trail. DEFAULT uses their ages over life,
                // so the texture moves with the points as they age.
                if(m_param.uv_type == zenderiaFXTrailParam.UV_TYPE.FIT) {
                    tmp_uv.x = vt_uv.x + vt_uv.w * len;
                    tmp_uv.w = vt_uv.w * (pkt_last.elapsed - pkt_head.elapsed) * inv_len;
                }
                else if(m_param.uv_type == zenderiaFXTrailParam.UV_TYPE.DEFAULT) {
                    tmp_uv.x = vt_uv.x + vt_uv.w * phase;
                    tmp_uv.w = vt_uv.w * (last_phase - phase);
                }
                
                // Later points take their direction from the segment arriving from the previous
                // point.
                if(use_dir) {
                    float		vx, vy, vz;
                    
                    vx = pkt_head.pos.x - pkt_last.pos.x;
                    vy = pkt_head.pos.y - pkt_last.pos.y;
                    vz = pkt_head.pos.z - pkt_last.pos.z;
                    
                    pkt_head.dir.x = vy * up.z - up.y * vz;
                    pkt_head.dir.y = vz * up.x - up.z * vx;
                    pkt_head.dir.z = vx * up.y - up.x * vy;
                    pkt_head.dir.Normalize();
                }
                
                w = pkt_head.len;
                
                if(is_change_width) {
                    w = (width - w) * len + w;
                }
                
                v[2] = v[0];
                v[3] = v[1];
                
                if(use_margin) {
                    float		vx = pkt_head.dir.x * w;
                    float		vy = pkt_head.dir.y * w;
                    float		vz = pkt_head.dir.z * w;
                    
                    v[0].x = pkt_head.pos.x - vx;
                    v[0].y = pkt_head.pos.y - vy;
                    v[0].z = pkt_head.pos.z - vz;
                    v[1].x = pkt_head.pos.x + vx;
                    v[1].y = pkt_head.pos.y + vy;
                    v[1].z = pkt_head.pos.z + vz;
                }
                else {
                    v[0] = pkt_head.pos;
                    v[1].x = pkt_head.pos.x + pkt_head.dir.x * w;
                    v[1].y = pkt_head.pos.y + pkt_head.dir.y * w;
                    v[1].z = pkt_head.pos.z + pkt_head.dir.z * w;
                }
                
                // Moves the previous color to the trailing vertices. c[0] restarts from c0, so
                // channels that are not blended keep that value.
                c[2] = c[0];
                c[3] = c[0];
                c[0] = tmp_color;
                
                if(is_change_color) {
                    if(len <= fade_in) {
                        f1 = len * rate0;
                        
                        if(is_change_a) {
                            c[0].a = cb0.a * f1 + c0.a;
                        }
                        
                        if(is_change_r) {
                            c[0].r = cb0.r * f1 + c0.r;
                        }
                        
                        if(is_change_g) {
                            c[0].g = cb0.g * f1 + c0.g;
                        }
                        
                        if(is_change_b) {
                            c[0].b = cb0.b * f1 + c0.b;
                        }
                    }
                    else if(len <= fade_out) {
                        f1 = (len - fade_in) * rate1;
                        
                        if(is_change_a) {
                            c[0].a = cb1.a * f1 + c1.a;
                        }
                        
                        if(is_change_r) {
                            c[0].r = cb1.r * f1 + c1.r;
                        }
                        
                        if(is_change_g) {
                            c[0].g = cb1.g * f1 + c1.g;
                        }
                        
                        if(is_change_b) {
                            c[0].b = cb1.b * f1 + c1.b;
                        }
                    }
                    else {
                        f1 = (len - fade_out) * rate2;
                        
                        if(is_change_a) {
                            c[0].a = cb2.a * f1 + c2.a;
                        }
                        
                        if(is_change_r) {
                            c[0].r = cb2.r * f1 + c2.r;
                        }
                        
                        if(is_change_g) {
                            c[0].g = cb2.g * f1 + c2.g;
                        }
                        
                        if(is_change_b) {
                            c[0].b = cb2.b * f1 + c2.b;
                        }
                    }
                }
                
                // Both vertices of an edge share one color.
                c[1] = c[0];
                
                // At capacity the mesh is extended. A child must then re-read the sample's arrays,
                // and if the sample still has no room, the remaining segments are not written.
                if(vert_idx >= max_poly_idx) {
                    if(sample == null) {
                        ExtendMesh();
                        max_poly_idx = m_max_poly_idx;
                    }
                    else {
                        sample.ExtendMesh();
                        
                        m_verts = sample.m_verts;
                        m_uvs = sample.m_uvs;
                        m_colors = sample.m_colors;
                        max_poly_idx = sample.m_max_poly_idx;
                        
                        if(vert_idx >= max_poly_idx) {
                            break;
                        }
                    }
                }
                
                // Vertices are stored relative to plug_pos because Draw and CSA add that position
                // back in DrawMesh. Each quad lists the current point's dir-side vertex, the
                // previous point's dir-side vertex, the current point's other vertex, then the
                // previous point's other vertex.
                m_verts[vert_idx] = v[1] - plug_pos;
                m_verts[vert_idx + 1] = v[3] - plug_pos;
                m_verts[vert_idx + 2] = v[0] - plug_pos;
                m_verts[vert_idx + 3] = v[2] - plug_pos;
                
                m_colors[vert_idx] = c[1];
                m_colors[vert_idx + 1] = c[3];
                m_colors[vert_idx + 2] = c[0];
                m_colors[vert_idx + 3] = c[2];

                // v is flipped as 1 - y. The current point's vertices take u = x and the previous
                // point's take u = x + w, with the dir side on the tl.y row.
                tl.x = tmp_uv.x;
                tl.y = 1 - tmp_uv.y;
                br.x = tmp_uv.x + tmp_uv.w;
                br.y = 1 - (tmp_uv.y + tmp_uv.h);
                
                m_uvs[vert_idx] = tl;
                m_uvs[vert_idx + 1].x = br.x;
                m_uvs[vert_idx + 1].y = tl.y;
                m_uvs[vert_idx + 2].x = tl.x;
                m_uvs[vert_idx + 2].y = br.y;
                m_uvs[vert_idx + 3] = br;
                
                n = n_next;
                n_next = n_next.Next;
                vert_idx += 4;
            }
            
            // Records how many vertices were written. The standalone trail does this through
            // SetLastUsePolyIdx, and a child moves the sample's m_child_pi past its quads for the
            // next child.
            if(m_p2child_plug == null) {
                SetLastUsePolyIdx(vert_idx);
            }
            else {
                m_p2child_work.sample.m_child_pi = vert_idx;
            }
            
            return 1;
        }
        
        /// <summary>
        /// Advances the trail by frame: scrolls UVs, ages and expires points, then emits a new
        /// point once the cycle time is reached.
        /// </summary>
        void ApplyFrame(float frame)
        {
            // Adds the scroll step and drops the integer part, keeping the offset in (-1, 1): 0.95
            // + 0.1 = 1.05 becomes 0.05.
            if(m_param.uv_scroll.x != 0) {
                m_scroll.x += m_scroll_param.x * frame;
                m_scroll.x -= (int)m_scroll.x;
            }
            
            if(m_param.uv_scroll.y != 0) {
                m_scroll.y += m_scroll_param.y * frame;
                m_scroll.y -= (int)m_scroll.y;
            }
            
            // The front points are the oldest, so expiry removes from First until one survives.
            // Every later point is younger, so the rest are aged by frame without testing. With
            // life 30 and frame 1, a point aged 29 is removed (29 <= 29) and one aged 28.5 becomes
            // 29.5.
            LinkedListNode<zenderiaFXTrailPoint>		n = m_trail_list.First;
            float		dead_life = m_param.life - frame;
            
            while(n != null) {
                if(dead_life <= n.Value.elapsed) {
                    m_trail_list.Remove(n);
                    n = m_trail_list.First;
                }
                else {
                    while(n != null) {
                        n.Value.elapsed += frame;
                        n = n.Next;
                    }
                    break;
                }
            }
            
            // A disabled standalone plug stops new points, while existing ones keep aging out.
            if(m_p2child_plug == null &&
               m_plug != null &&
               !m_plug.enable
            ) {
                return;
            }
            
            if(CanEmit()) {
                m_elapsed_time += frame;
                
                // Keeps the overshoot past the last whole cycle and emits once, using it as the
                // new point's starting age: cycle 2 and an accumulated 5 give 5 - 2 * 2 = 1. Only
                // one point is emitted per call. If Emit declines, the full time is kept and
                // emission is retried on the next call.
                if(m_elapsed_time >= m_param.cycle) {
                    float elapsed_time = m_elapsed_time - (int)(m_elapsed_time / m_param.cycle) * m_param.cycle;
                    
                    if(Emit(elapsed_time)) {
                        m_elapsed_time = elapsed_time;
                    }
                }
            }
        }

        /// <summary>
        /// Stays active while any point remains, even after emission has stopped.
        /// </summary>
        override public bool IsActive()
        {
            return m_trail_list.Count > 0;
        }
        
        /// <summary>
        /// Creates one point at the plug with starting age frame and appends it after any
        /// complement points. Returns false and adds nothing when the list is at m_limit_trail or
        /// the trail type is unknown. It also does so when two or more points exist but fewer than
        /// two of them are real, or when the point lies within min_dist of the last real point.
        /// </summary>
        bool Emit(float frame)
        {
            if(m_trail_list.Count == m_limit_trail) {
                return false;
            }
            
            zenderiaFXTrailPoint		pkt = new zenderiaFXTrailPoint();
            pkt.is_complement = false;

            float		min_dist = m_param.min_dist;
            float		ave_scale;

            // Average plug scale, used for width, TARGET distance and min_dist when EXTEND_SCALE
            // is set. A child uses its own plug's x/y scale only if its child parameters also set
            // EXTEND_SCALE.
            if((m_param.flags & (int)zenderiaFXTrailParam.FLAG.EXTEND_SCALE) != 0) {
                if(m_p2child_work == null) {
                    Vector3	scl = m_plug.transform.lossyScale;
                    ave_scale = (scl.x + scl.y + scl.z) / 3;
                }
                else {
                    if((m_p2child_work.param.flags & (uint)zenderiaFXParticle2ChildParam.FLAG.EXTEND_SCALE) != 0) {
                        Vector3	scl = m_p2child_plug.scale;
                        ave_scale = (scl.x + scl.y) / 2;
                    }
                    else {
                        Vector3	scl = m_p2child_work.root.m_plug.transform.lossyScale;
                        ave_scale = (scl.x + scl.y + scl.z) / 3;
                    }
                }
            }
            else {
                ave_scale = 1;
            }
            
            // DEFAULT: the edge starts at the plug and points along its up axis. CENTER halves len
            // because AddPkt then extends it both ways.
            if(m_param.trail_type == zenderiaFXTrailParam.TRAIL.DEFAULT) {
                float		width = m_param.width;

                if((m_param.flags & (int)zenderiaFXTrailParam.FLAG.EXTEND_SCALE) != 0) {
                    width *= ave_scale;
                }

                if(m_p2child_plug == null) {
                    pkt.pos = m_plug.transform.position;
                    pkt.dir = m_plug.transform.up;
                }
                else {
                    pkt.pos = m_p2child_plug.pos;
                    // A child plug stores a rotation, so its up vector is derived from that
                    // rotation.
                    zenderiaUtil.QuaternionUp(out pkt.dir, ref m_p2child_plug.rot);
                }
                
                pkt.len = width;
                
                if((m_param.flags & (int)zenderiaFXTrailParam.FLAG.CENTER) != 0) {
                    pkt.len *= 0.5f;
                }
            }
            else if(m_param.trail_type == zenderiaFXTrailParam.TRAIL.TARGET) {
                if(m_p2child_plug == null) {
                    pkt.pos = m_plug.transform.position;
                }
                else {
                    pkt.pos = m_p2child_plug.pos;
                }
                
                Vector3		vec;
                
                // TARGET: len is the distance to m_target and dir its unit direction, so the edge
                // reaches the target.
                vec = m_target - pkt.pos;
                pkt.len = vec.magnitude;
                pkt.dir = vec.normalized;
                
                if((m_param.flags & (int)zenderiaFXTrailParam.FLAG.EXTEND_SCALE) != 0) {
                    pkt.len *= ave_scale;
                }
            }
            else {
                return false;
            }

            // The starting age is the overshoot from ApplyFrame, so the point is as old as it
            // would be had it been emitted exactly on the cycle.
            pkt.elapsed = frame;

            // The spline runs through the last two real points and the new one. Complement points
            // already in the list are skipped when finding them.
            if(m_trail_list.Count >= 2) {
                LinkedListNode<zenderiaFXTrailPoint>	n = m_trail_list.Last;
                zenderiaFXTrailPoint			spl_end = null;
                
                while(n != null) {
                    if(!n.Value.is_complement) {
                        spl_end = n.Value;
                        break;
                    }
                    n = n.Previous;
                }
                
                if(spl_end == null) {
                    return false;
                }
                
                zenderiaFXTrailPoint			spl_mid = null;
                
                n = n.Previous;
                
                while(n != null) {
                    if(!n.Value.is_complement) {
                        spl_mid = n.Value;
                        break;
                    }
                    n = n.Previous;
                }
                
                if(spl_mid == null) {
                    return false;
                }
                
                // min_dist scales with the plug like the widths. The check only runs once two
                // points exist, so the first two emits skip it.
                min_dist *= ave_scale;
                
                if(zenderiaUtil.NearEqual(ref spl_end.pos, ref pkt.pos, min_dist)) {
                    return false;
                }
                
                // With ComplementMode bit 2 and only two points so far, the first segment is
                // filled too. spl_end is taken off, the first-half points between spl_mid and
                // spl_end are appended, and spl_end goes back after them so the list stays ordered
                // by age.
                if(m_param.complement != zenderiaFXTrailParam.COMPLEMENT_TYPE.NONE) {
                    if((ComplementMode & 2) != 0) {
                        if(m_trail_list.Count == 2) {
                            m_trail_list.RemoveLast();
                            Complement(spl_mid, spl_end, pkt, ave_scale, 0);
                            m_trail_list.AddLast(spl_end);
                        }
                    }
                    
                    // Fills the newest segment, from spl_end to the new point, with second-half
                    // points before the new point itself is appended.
                    Complement(spl_mid, spl_end, pkt, ave_scale, 0.5f);
                }
            }
            
            // A full list logs an error but still reports success, so ApplyFrame resets its timer.
            if(m_trail_list.Count < m_limit_trail) {
                m_trail_list.AddLast(pkt);
            }
            else {
                zenderiaFXManager.LogError("FXTrail:add:" + m_trail_list.Count + "/" + m_limit_trail);
            }
            
            return true;
        }
        
        /// <summary>
        /// Appends interpolated points between two of the three given points. The spline through
        /// begin, mid and end is evaluated at work = d * 0.5 / div_total + ratio_offset. This
        /// covers the first half of the parameter range for ratio_offset 0 and the second half for
        /// 0.5. With DIV_NUM 3, div_total is 4, and offset 0.5 gives work 0.625, 0.75 and 0.875.
        /// </summary>
        void Complement(zenderiaFXTrailPoint spl_begin, zenderiaFXTrailPoint spl_mid, zenderiaFXTrailPoint spl_end, float ave_scale, float ratio_offset)
        {
            // Control values from the three points, computed separately for positions and
            // directions and passed to CalcSpline below.
            Vector3 spl_pos_way;
            zenderiaUtil.CalcWayOfSpline(
                out spl_pos_way,
                         ref spl_begin.pos,
                         ref spl_mid.pos,
                         ref spl_end.pos
            );
            
            Vector3 spl_dir_way;
            zenderiaUtil.CalcWayOfSpline(
                out spl_dir_way,
                         ref spl_begin.dir,
                         ref spl_mid.dir,
                         ref spl_end.dir
            );
            
            int			div_total;
            
            // DISTANCE: one division per complement_param * ave_scale of distance between mid and
            // end, capped at 20. A distance of 1 with complement_param 0.25 and scale 1 gives 4
            // divisions, which become 4 inserted points after the increment below.
            if(m_param.complement == zenderiaFXTrailParam.COMPLEMENT_TYPE.DISTANCE) {
                float		dist_x = spl_mid.pos.x - spl_end.pos.x;
                float		dist_y = spl_mid.pos.y - spl_end.pos.y;
                float		dist_z = spl_mid.pos.z - spl_end.pos.z;
                float		spl_dist_pow2 = dist_x * dist_x + dist_y * dist_y + dist_z * dist_z;
                float		spl_dist = Mathf.Sqrt(spl_dist_pow2);
                
                div_total = (int)(spl_dist / (m_param.complement_param * ave_scale));
                
                if(div_total > 20) {
                    div_total = 20;
                }
            }
            else {
                // DIV_NUM: complement_param, truncated, is the point count.
                div_total = (int)m_param.complement_param;
            }
            
            // div_total becomes the number of intervals, so d = 1 .. div_total - 1 inserts
            // div_total - 1 points and never lands on the endpoints.
            div_total++;
            
            float		a = 0.5f / div_total;
            float		b = 1.0f / div_total;
            int			d;
            
            for(d = 1; d < div_total; d++) {
                zenderiaFXTrailPoint		spl_div = new zenderiaFXTrailPoint();
                spl_div.is_complement = true;
                // Inserted points take the width of spl_end.
                spl_div.len = spl_end.len;

                float		work = d * a + ratio_offset;

                // Elapsed is spread evenly between the two real points the new one lies between,
                // so the list stays ordered by age.
                if(ratio_offset == 0) {
                    spl_div.elapsed = (spl_mid.elapsed - spl_begin.elapsed) * (d * b) + spl_begin.elapsed;
                }
                else {
                    spl_div.elapsed = (spl_end.elapsed - spl_mid.elapsed) * (d * b) + spl_mid.elapsed;
                }

                zenderiaUtil.CalcSpline(
                    out spl_div.pos,
                            ref spl_begin.pos,
                            ref spl_pos_way,
                            ref spl_end.pos,
                            work
                );
                
                zenderiaUtil.CalcSpline(
                    out spl_div.dir,
                            ref spl_begin.dir,
                            ref spl_dir_way,
                            ref spl_end.dir,
                            work
                );

                // Blended directions are not unit length, so they are normalized.
                spl_div.dir.Normalize();
                
                // Points beyond m_limit_trail are logged and dropped, leaving the segment only
                // partly filled.
                if(m_trail_list.Count < m_limit_trail) {
                    m_trail_list.AddLast(spl_div);
                }
                else {
                    zenderiaFXManager.LogError("FXTrail:div:" + m_trail_list.Count + "/" + m_limit_trail);
                }
            }
        }
        
        /// <summary>
        /// Standalone setup. Capacity comes first because InitRender sizes the mesh from
        /// m_max_trail.
        /// </summary>
        override public void Init()
        {
            InitBase();
            InitRender();
        }
        
        void InitBase()
        {
            // Scales uv_scroll by 1/60 to get the step ApplyFrame adds per frame: a uv_scroll.x of
            // 0.6 gives 0.01.
            m_scroll_param.x = m_param.uv_scroll.x * 1/60.0f;
            m_scroll_param.y = m_param.uv_scroll.y * 1/60.0f;
            
            // Capacity estimate: points alive at once = life / cycle, at least 2, times the points
            // each emit can add, with 50% headroom. For example, life 1, cycle 0.1 and DIV_NUM 3
            // give 10 * 4 * 1.5 = 60. A zero or negative cycle emits nothing and keeps the minimum.
            float		div_ave = m_param.cycle > 0 ? m_param.life / m_param.cycle : 2;
            
            if(div_ave < 2) {
                div_ave = 2;
            }
            
            if(m_param.complement == zenderiaFXTrailParam.COMPLEMENT_TYPE.DISTANCE) {
                div_ave *= 20;
            }
            else if(m_param.complement == zenderiaFXTrailParam.COMPLEMENT_TYPE.DIV_NUM) {
                div_ave *= m_param.complement_param + 1;
            }
            
            m_max_trail = (int)(div_ave * 1.5f);
            m_limit_trail = m_max_trail;
        }

        /// <summary>
        /// Clears all points and creates the material and a mesh for m_max_trail points. uv lists
        /// the four corners of one quad.
        /// </summary>
        void InitRender()
        {
            m_trail_list.Clear();

            InitMaterial();

            Vector2[] uv = {
                new Vector2(0, 0),
                new Vector2(1, 0),
                new Vector2(0, 1),
                new Vector2(1, 1)
            };

            CreateMesh(m_max_trail, Color.white, uv);
        }

        /// <summary>
        /// Aging and emission need advancing time and a positive cycle, which ApplyFrame divides
        /// by. The mesh is rebuilt on every call regardless.
        /// </summary>
        override public void Update(Camera camera, float elapsed_frame)
        {
            if(elapsed_frame > 0 && m_param.cycle > 0) {
                ApplyFrame(elapsed_frame);
            }

            AddPkt();
        }

        /// <summary>
        /// A trail needs at least two points for one quad. With ComplementMode bit 1 and
        /// complementing on, it waits for three.
        /// </summary>
        override protected bool IsDraw()
        {
            if((ComplementMode & 1) != 0) {
                if(m_param.complement != zenderiaFXTrailParam.COMPLEMENT_TYPE.NONE) {
                    if(m_trail_list.Count < 3) {
                        return false;
                    }
                }
            }
            
            return m_trail_list.Count > 1;
        }
        
        /// <summary>
        /// Uploads the arrays AddPkt filled and draws at the plug position plus the effect's view
        /// shift, because vertices are relative to the plug. The rotation is identity because
        /// vertices are already in world orientation. Each draw then moves the shared shift by
        /// add_view_shift, so the next object drawn in the effect lands further along.
        /// </summary>
        override public void Draw(Camera camera)
        {
            if(IsDraw()) {
                m_mesh.colors = m_colors;
                m_mesh.vertices = m_verts;
                m_mesh.uv = m_uvs;

                Graphics.DrawMesh(
                    m_mesh,
                    m_plug.transform.position + m_fx.draw_view_shift,
                    Quaternion.identity,
                    m_mate,
                    m_fx.gameObject.layer,
                    camera
                );

                m_fx.draw_view_shift += m_fx.add_view_shift;
            }
        }

        /// <summary>
        /// Clones this trail as a particle child. m_param and the three arrays are shared by
        /// reference, so every child writes into the same buffers. Scalar state is copied, each
        /// child gets a new plug, and its point list starts empty.
        /// </summary>
        override public zenderiaFXObject CI(float ptcl_life)
        {
            zenderiaFXTrail	node = new zenderiaFXTrail();
            
            if(node == null) {
                return null;
            }
            
            node.m_p2child_work = m_p2child_work;
            node.m_param = m_param;
            node.m_elapsed_time = m_elapsed_time;
            node.m_scroll_param = m_scroll_param;
            node.m_scroll = m_scroll;
            node.m_max_trail = m_max_trail;
            node.m_limit_trail = m_limit_trail;
            node.m_p2child_plug = new zenderiaFXParticle2ChildPlug();
            
            node.m_fx = m_p2child_work.root.m_fx;
            
            node.m_verts = m_verts;
            node.m_uvs = m_uvs;
            node.m_colors = m_colors;
            
            return node;
        }

        /// <summary>
        /// Per-frame update of a live child. TARGET trails aim at the root plug, then points age
        /// and emit. Unlike Update, this does not check elapsed_frame or cycle.
        /// </summary>
        override public bool CUD(float elapsed_frame)
        {
            if(m_param.trail_type == zenderiaFXTrailParam.TRAIL.TARGET) {
                m_target = m_p2child_work.root.m_plug.transform.position;
            }
            
            ApplyFrame(elapsed_frame);
            
            return true;
        }
        
        /// <summary>
        /// Update for a child whose emission is ending. It disables the child's plug and keeps
        /// aging points, and returns false once none remain.
        /// </summary>
        override public bool CUI(float elapsed_frame)
        {
            if(m_trail_list.Count == 0) {
                return false;
            }
            
            m_p2child_plug.enable = false;
            
            ApplyFrame(elapsed_frame);
            
            return true;
        }
        
        /// <summary>
        /// Appends this child's quads to the sample's shared arrays at m_child_pi.
        /// </summary>
        override public void CA()
        {
            AddPkt();
        }
        
        /// <summary>
        /// Sets up the sample for num children. m_max_trail is multiplied before InitRender so that
        /// the shared mesh holds every child's points, while m_limit_trail keeps the single-trail
        /// value.
        /// </summary>
        override public void CSI(int num)
        {
            InitBase();
            
            m_max_trail *= num;
            
            InitRender();
        }

        /// <summary>
        /// Draws everything the children appended. m_child_pi holds the total vertex count written,
        /// and zero means there is nothing to draw.
        /// </summary>
        override public void CSA()
        {
            if(m_child_pi == 0) {
                return;
            }

            SetLastUsePolyIdx(m_child_pi);
            
            m_mesh.colors = m_colors;
            m_mesh.vertices = m_verts;
            m_mesh.uv = m_uvs;

            Graphics.DrawMesh(
                m_mesh,
                m_p2child_work.root.m_plug.transform.position + m_fx.draw_view_shift,
                Quaternion.identity,
                m_mate,
                m_fx.gameObject.layer,
                _camera
            );

            m_fx.draw_view_shift += m_fx.add_view_shift;
        }
    }
}
