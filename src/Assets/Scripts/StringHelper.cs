using UnityEngine;

namespace Client
{
    internal sealed class StringHelper
    {
        internal static uint ComputeStringHash( string s )
        {
            if ( s == null )
            {
                return 0;
            }

            // 32 bit Fowler-Noll-Vo (FNV-1a) hash.

            uint hash = 2166136261; // FNV offset basis

            for ( int i = 0; i < s.Length; i++ )
            {
                unchecked
                {
                    // xor the character into the hash, then multiply by the 32 bit FNV prime mod 2^32
                    hash = ( ( uint ) s[i] ^ hash ) * 16777619;
                }
            }

            return hash;
        }
    }
}
