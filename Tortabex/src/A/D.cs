using System;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.CompilerServices; // For MethodImpl

namespace A
{
    /// <summary>
    /// Runtime XOR decoding of embedded byte data
    /// </summary>
    internal static class D
    {
        // XOR key bytes (placeholder)
        private static readonly byte[] _xorKeys = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        
        /// <summary>
        /// Decrypt XOR-encoded bytes at runtime
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static string A(byte[] e, int f = 0)
        {
            if (e == null || e.Length == 0)
                return string.Empty;
            
            // Reverse the deterministic shuffle
            byte[] un_shuffled = Unshuffle(e, f);
            
            byte[] decrypted = new byte[un_shuffled.Length];
            
            // XOR decrypt (symmetric - same operation as encryption)
            for (int i = 0; i < un_shuffled.Length; i++)
            {
                byte keyByte = _xorKeys[i % _xorKeys.Length];
                decrypted[i] = (byte)(un_shuffled[i] ^ keyByte);
            }
            
            return Encoding.UTF8.GetString(decrypted);
        }

        /// <summary>
        /// Encode string to XOR bytes (with shuffling)
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static byte[] A(string e, int f = 0)
        {
            if (string.IsNullOrEmpty(e))
                return Array.Empty<byte>();
            
            byte[] bytes = Encoding.UTF8.GetBytes(e);
            byte[] encrypted = new byte[bytes.Length];
            
            for (int i = 0; i < bytes.Length; i++)
            {
                byte keyByte = _xorKeys[i % _xorKeys.Length];
                encrypted[i] = (byte)(bytes[i] ^ keyByte);
            }
            
            return Shuffle(encrypted, f);
        }

        /// <summary>
        /// Deterministic Fisher-Yates shuffle of the encoded bytes
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static byte[] Shuffle(byte[] data, int seed)
        {
            // With zero or one byte, the input array itself is returned, not a copy.
            if (data == null || data.Length <= 1) return data;
            
            byte[] result = new byte[data.Length];
            Array.Copy(data, result, data.Length);
            
            // Standard shuffle
            Random rng = new Random((seed == 0 ? (data.Length * 31 + 17) : seed) ^ 0x5A3C7F91);
            // The sequence from a seeded System.Random must stay identical between encode and
            // decode, or the bytes come back out of order.
            for (int i = result.Length - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                byte temp = result[i];
                result[i] = result[j];
                result[j] = temp;
            }
            
            return result;
        }

        /// <summary>
        /// Reverses the deterministic shuffle
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static byte[] Unshuffle(byte[] data, int seed)
        {
            if (data == null || data.Length <= 1) return data;

            byte[] shuffled = new byte[data.Length];
            Array.Copy(data, shuffled, data.Length);

            // The seed must be computed exactly as in Shuffle.
            Random rng = new Random((seed == 0 ? (data.Length * 31 + 17) : seed) ^ 0x5A3C7F91);
            int[] indices = new int[data.Length];
            for (int i = 0; i < indices.Length; i++) indices[i] = i;
            
            // Recreate the same fisher-yates shuffle indices
            for (int i = indices.Length - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                int temp = indices[i];
                indices[i] = indices[j];
                indices[j] = temp;
            }

            byte[] reconstructed = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                // Map shuffled bytes back to their original offsets
                reconstructed[indices[i]] = shuffled[i];
            }
            
            return reconstructed;
        }

        /// <summary>
        /// Decodes a single byte at the given position
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static byte A(byte[] e, int f, int g = 0)
        {
            if (e == null || f < 0 || f >= e.Length) return 0;
            
            // 1. Deshuffle to restore original layout
            byte[] unshuffled = Unshuffle(e, g);
            if (unshuffled == null || f >= unshuffled.Length) return 0;

            // 2. Decode the byte
            byte key = _xorKeys[f % _xorKeys.Length];
            byte digit = (byte)(unshuffled[f] ^ key);
            
            // 3. Clear the temp buffer
            Array.Clear(unshuffled, 0, unshuffled.Length);
            
            return digit;
        }
    }
}
