/*
 * Shares Material instances by key in a plain list searched linearly. An entry starts with a
 * reference count of 1; TryGetValue with add_ref raises it, and Release lowers it and destroys the
 * material once it reaches zero. Release on a material not in the list destroys it at once, so
 * callers can hand back any material from GetMaterial.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace weltador
{
    /**
     * @brief マテリアル管理排他クラス.
     */
    public class zenderiaFXMaterialCache
    {
        List<CacheData> m_list = new List<CacheData>();

        /// <summary>登録.既に登録があれば再設定する</summary>
        public void Add(ref string name, Material material)
        {
            // For an existing key only the material is swapped; ref_count is left as is.
            CacheData data = Find(ref name);
            if (data != null)
            {
                data.material = material;
                return;
            }
            data = new CacheData();
            data.name = name;
            data.material = material;
            m_list.Add(data);
        }

        /// <summary>検索.無ければnull</summary>
        public CacheData Find(ref string name)
        {
            int i, ie;
            for (i = 0, ie = m_list.Count; i < ie; ++i)
            {
                CacheData data = m_list[i];
                // Plain string equality on the composed key, first match wins; Add keeps keys
                // unique.
                if (data.name == name)
                {
                    return data;
                }
            }
            return null;
        }

        /// <summary>マテリアルから検索.無ければnull</summary>
        public CacheData Find(Material material)
        {
            int i, ie;
            for (i = 0, ie = m_list.Count; i < ie; ++i)
            {
                CacheData data = m_list[i];
                // Match by material, used by Release to map a material back to its entry.
                if (data.material == material)
                {
                    return data;
                }
            }
            return null;
        }

        /// <summary>検索.無くてもエラーにせず戻り値のみ</summary>
        public bool TryGetValue(ref string name, out Material material)
        {
            // Lookup that leaves ref_count unchanged.
            return TryGetValue(ref name, out material, false);
        }

        /// <summary>検索.無くてもエラーにせず戻り値のみ（参照カウンタをインクリメント）</summary>
        public bool TryGetValue(ref string name, out Material material, bool add_ref)
        {
            CacheData data = Find(ref name);
            if (data == null)
            {
                material = null;
                return false;
            }
            if (add_ref)
            {
                data.ref_count += 1;
            }
            material = data.material;
            return true;
        }

        /// <summary>削除</summary>
        public void Remove(ref string name)
        {
            CacheData data = Find(ref name);
            if (data == null)
            {
                return;
            }
            // Drops the entry without destroying the material or checking its count.
            m_list.Remove(data);
        }

        /// <summary>削除し実体も破棄</summary>
        public void Release(Material material)
        {
            if (material == null)
            {
                return;
            }
            CacheData data = Find(material);
            if (data == null)
            {
                UnityEngine.Object.Destroy(material);// 共有してない新規作成したマテリアルだと思われる
                return;
            }
            // Example: a material added once and then hit twice has count 3, survives two Releases
            // and is destroyed on the third.
            data.ref_count -= 1;
            if (data.ref_count <= 0)
            {
                UnityEngine.Object.Destroy(material);// 参照カウンタが０になったら破棄
                m_list.Remove(data);
            }
        }

        /// <summary>クリア</summary>
        public void Clear()
        {
            m_list.Clear();
        }

        /// <summary>登録データ</summary>
        public class CacheData
        {
            /// <summary>検索名</summary>
            public string name;
            /// <summary>マテリアル実体</summary>
            public Material material;
            /// <summary>参照カウンタ</summary>
            public int ref_count = 1;
        }
    }
}
