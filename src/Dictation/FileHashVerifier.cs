/*
 * Checks that a file on disk has an expected byte length and SHA-256 digest. VerifyFile validates
 * its arguments, parses the hex digest and compares the length before reading anything. It then
 * streams the file through SHA-256 in 1 MiB chunks, checking for cancellation after each read.
 * Finally it compares the two digests across every byte.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Strings;

namespace Dictation {
internal static class FileHashVerifier {
    const int hashBufferSize = 1024 * 1024;
    internal static bool VerifyFile(string path,long expectedLength,string expectedSha256,CancellationToken cancellationToken) {
        // An empty path or a negative length throws. A malformed digest also throws, through
        // ParseSha256, before the file is touched.
        if(String.IsNullOrWhiteSpace(path)||expectedLength<0) throw new ArgumentException(StringTable.InvalidFileArgumentsMessage());
        byte[] expected=ParseSha256(expectedSha256);
        cancellationToken.ThrowIfCancellationRequested();
        FileInfo info=new FileInfo(path);
        // A missing file or a length mismatch returns false without hashing.
        if(!info.Exists||info.Length!=expectedLength) return false;
        byte[] actual;
        using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,hashBufferSize,FileOptions.SequentialScan))
        using(var hash=System.Security.Cryptography.SHA256.Create()){
            // The length is checked again on the opened stream, since the file can change between
            // the FileInfo check and the open.
            if(stream.Length!=expectedLength) return false;
            byte[] buffer=new byte[hashBufferSize];
            int read;
            while((read=stream.Read(buffer,0,buffer.Length))>0){cancellationToken.ThrowIfCancellationRequested();hash.TransformBlock(buffer,0,read,buffer,0);}
            hash.TransformFinalBlock(new byte[0],0,0);
            actual=hash.Hash;
        }
        {
            // XOR of the lengths makes unequal lengths compare unequal. OR-accumulating each byte
            // pair means the loop visits every byte whatever the position of the first mismatch.
            int difference=actual.Length^expected.Length;
            {
                {
                    for(int i=0,count=Math.Min(actual.Length,expected.Length);i<count;i++)difference|=actual[i]^expected[i];
                    return difference==0;
                }
            }
        }
    }
    /// <summary>
    /// Requires exactly 64 hex characters, two per byte, so "ff" at positions 0–1 gives result[0] =
    /// 255. A null value or any non-hex pair throws.
    /// </summary>
    static byte[] ParseSha256(string value){if(value==null||value.Length!=64)throw new ArgumentException(StringTable.InvalidHashMessage(),StringTable.HashParameterName());byte[] result=new byte[32];for(int i=0;i<result.Length;i++){byte parsed;if(!byte.TryParse(value.Substring(i*2,2),NumberStyles.AllowHexSpecifier,CultureInfo.InvariantCulture,out parsed))throw new ArgumentException(StringTable.InvalidHashMessage(),StringTable.HashParameterName());result[i]=parsed;}return result;}
}
}
