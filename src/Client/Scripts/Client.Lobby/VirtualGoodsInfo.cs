/*
 * Name-keyed store of virtual goods whose Version rises on every change, so callers can detect
 * updates by comparing numbers.
 */
using System.Collections.Generic;

namespace Client.Lobby
{
    public class VirtualGoodsInfo
    {
        public int Version { get; private set; } = 0;
        private Dictionary<string, VirtualGoodInfo> vGoods = new Dictionary<string, VirtualGoodInfo>();

        public void SetVGood(VirtualGoodInfo info)
        {
            vGoods[info.name] = info;
            Version++;
        }

        /// <summary>
        /// Unlike SetVGood, this refuses to replace an existing entry and throws instead.
        /// </summary>
        public void AddVGood(VirtualGoodInfo info)
        {
            if (vGoods.ContainsKey(info.name))
            {
                throw new System.ArgumentException("Virtual goods list contains virtual good with name '" + info.name + "' already!");
            }

            vGoods[info.name] = info;
            Version++;
        }

        public VirtualGoodInfo GetVirtualGoodInfo(string name)
        {
            VirtualGoodInfo info;
            // A missing name yields the default VirtualGoodInfo value rather than an exception.
            vGoods.TryGetValue(name, out info);

            return info;
        }

        public void Clear()
        {
            vGoods.Clear();
            Version++;
        }
    }
}
