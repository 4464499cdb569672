/*
 * Encrypts a byte buffer into a self-describing log container using Windows CNG through
 * bcrypt.dll. Encode draws a fresh AES-256 key and wraps it with the embedded RSA public key under
 * OAEP with SHA-256. It writes a JSON header that carries the wrapped key, authenticates that
 * header with an empty GCM message, and then emits AES-GCM frames of at most 65536 bytes followed
 * by a footer frame. Each frame's associated data includes the SHA-256 of the preamble, which ties
 * every frame to its header. HasMagic and IsComplete check framing only, and both need a seekable
 * stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
public static class ArkEncryptedLog {
 /// <summary>
 /// Copied verbatim into every header's keyId field.
 /// </summary>
 private const string KeyId="ark-log-prod-20261030-v1";
 /// <summary>
 /// Base64 DER of an RSA public key laid out as SEQUENCE { modulus INTEGER, exponent INTEGER },
 /// which Wrap parses.
 /// </summary>
 private const string PublicDer="MIIBigKCAYEA4YGhHvGm5GRjr8ZmTNBxhFK42mHGUHWS4/w4SRtaaO1i9s0zc+jB6jp+uPUuC3tWew9G7y9LVVJN+5PRwTSYgTxZVKow8CV66Rl+FJKVlOOhz4Z0QwdEzTffk0cdFQSHl2RCWbk3faH1UseQNeVDaoPe15aS3RKPsBB9fwxnzyyGHYkGqjHPdcOKoJiW8/FyR1OVX1GM/VVH49owVo8Y75YUk8kdNpHnWsDYCQNAOX33i8rruyEWRyyxrTfmlPWAET/nyhDwYkUOr5CvYvBO5kjTLy+kihwIaoKwsT6JMy01QLdZBqlUoNyOgC0rEJ/tM4bLlPS3Eu4ikLsm0fA0xkmp6z48Sbp3PJ8vMQ9p8nmtsfkWSrl6kOVx4AKJf39+pC1fvU2ebgDKPhL+yaVSa0nAavEohO7Y8TAVifx94E5ltfaIvCXmqZSRN1Q+oCCZUR1xTjuQjTgyeGspPelECjrG7ZFEJ+pN4S0Puzb7JMFV5FGK00tHDRo3z0h0jGvNAgMBAAE=";
 [DllImport("bcrypt.dll",CharSet=CharSet.Unicode)]static extern int BCryptOpenAlgorithmProvider(out IntPtr a,string n,string i,int f);
 [DllImport("bcrypt.dll",CharSet=CharSet.Unicode)]static extern int BCryptSetProperty(IntPtr h,string p,byte[] v,int l,int f);
 [DllImport("bcrypt.dll",CharSet=CharSet.Unicode)]static extern int BCryptGetProperty(IntPtr h,string p,byte[] v,int l,out int r,int f);
 [DllImport("bcrypt.dll")]static extern int BCryptGenerateSymmetricKey(IntPtr a,out IntPtr k,IntPtr obj,int ol,byte[] s,int sl,int f);
 [DllImport("bcrypt.dll",CharSet=CharSet.Unicode)]static extern int BCryptImportKeyPair(IntPtr a,IntPtr importKey,string t,out IntPtr k,byte[] b,int l,int f);
 [DllImport("bcrypt.dll",EntryPoint="BCryptEncrypt")]static extern int EncryptAes(IntPtr k,byte[] i,int l,ref AuthInfo info,IntPtr iv,int ivLen,byte[] o,int cap,out int w,int f);
 [DllImport("bcrypt.dll",EntryPoint="BCryptEncrypt")]static extern int EncryptRsa(IntPtr k,byte[] i,int l,ref OaepInfo info,IntPtr iv,int ivLen,byte[] o,int cap,out int w,int f);
 [DllImport("bcrypt.dll")]static extern int BCryptDestroyKey(IntPtr k);
 [DllImport("bcrypt.dll")]static extern int BCryptCloseAlgorithmProvider(IntPtr a,int f);
 /// <summary>
 /// CNG calls return an NTSTATUS, and any nonzero status becomes an exception with no detail about
 /// the failing call.
 /// </summary>
 static void Check(int c){if(c!=0)throw new CryptographicException("LOG_ENCRYPTION_FAILED");}
 static byte[] Random(int count){byte[] b=new byte[count];using(var r=new RNGCryptoServiceProvider())r.GetBytes(b);return b;}
 /// <summary>
 /// Concatenates the arrays in argument order, for example lengths 4 and 8 give a 12-byte array.
 /// </summary>
 static byte[] Join(params byte[][] arrays){int l=0;foreach(byte[] a in arrays)l+=a.Length;byte[] r=new byte[l];int o=0;foreach(byte[] a in arrays){Buffer.BlockCopy(a,0,r,o,a.Length);o+=a.Length;}return r;}
 static byte[] Big32(int value){return new byte[]{(byte)(value>>24),(byte)(value>>16),(byte)(value>>8),(byte)value};}
 /// <summary>
 /// Fills the array from the last byte backwards, so the result is big-endian: 1 becomes 00 00 00
 /// 00 00 00 00 01.
 /// </summary>
 static byte[] Big64(ulong value){byte[] b=new byte[8];for(int i=7;i>=0;--i){b[i]=(byte)value;value>>=8;}return b;}
 /// <summary>
 /// Short form returns the byte itself. Long form 0x82 0x01 0x81 reads two bytes and returns 385.
 /// More than four length bytes are rejected so the int cannot overflow.
 /// </summary>
 static int DerLength(byte[] data,ref int offset){int first=data[offset++];if(first<0x80)return first;int count=first&0x7f;first=0;if(count>4)throw new InvalidDataException("LOG_PUBLIC_KEY_INVALID");for(int i=0;i<count;++i)first=(first<<8)|data[offset++];return first;}
 /// <summary>
 /// Leading zero bytes are stripped but one is always kept, so the sign padding on a modulus does
 /// not count toward its size.
 /// </summary>
 static byte[] DerInteger(byte[] data,ref int offset){if(data[offset++]!=0x02)throw new InvalidDataException("LOG_PUBLIC_KEY_INVALID");int length=DerLength(data,ref offset);while(length>1&&data[offset]==0){++offset;--length;}byte[] value=new byte[length];Buffer.BlockCopy(data,offset,value,0,length);offset+=length;return value;}
 /// <summary>
 /// Skips the SEQUENCE tag byte and its length, then builds an RSAPUBLICBLOB: magic, bit length,
 /// exponent size, modulus size and two zero prime sizes, followed by the big-endian exponent and
 /// modulus. BinaryWriter writes the header fields little-endian, as the blob layout expects.
 /// </summary>
 static byte[] Wrap(byte[] secret){byte[] der=Convert.FromBase64String(PublicDer);int offset=1;DerLength(der,ref offset);byte[] modulus=DerInteger(der,ref offset);byte[] exponent=DerInteger(der,ref offset);byte[] key;using(var m=new MemoryStream()){using(var w=new BinaryWriter(m)){w.Write((uint)0x31415352);w.Write(modulus.Length*8);w.Write(exponent.Length);w.Write(modulus.Length);w.Write(0);w.Write(0);w.Write(exponent);w.Write(modulus);key=m.ToArray();}}
  // Flag 4 selects OAEP padding with SHA-256 and no label. The output buffer is sized to the
  // modulus, since RSA ciphertext is always exactly that long.
  IntPtr alg=IntPtr.Zero,rsaKey=IntPtr.Zero,label=IntPtr.Zero;try{Check(BCryptOpenAlgorithmProvider(out alg,"RSA",null,0));Check(BCryptImportKeyPair(alg,IntPtr.Zero,"RSAPUBLICBLOB",out rsaKey,key,key.Length,0));label=Marshal.StringToHGlobalUni("SHA256");var oaep=new OaepInfo{algorithm=label};byte[] wrapped=new byte[modulus.Length];int w;Check(EncryptRsa(rsaKey,secret,secret.Length,ref oaep,IntPtr.Zero,0,wrapped,wrapped.Length,out w,0x00000004));return wrapped;}
  finally{if(label!=IntPtr.Zero)Marshal.FreeHGlobal(label);if(rsaKey!=IntPtr.Zero)BCryptDestroyKey(rsaKey);if(alg!=IntPtr.Zero)BCryptCloseAlgorithmProvider(alg,0);}
 }
 /// <summary>
 /// The nonce, AAD and tag arrays are pinned because CNG reads and writes them through the raw
 /// pointers in AuthInfo.
 /// </summary>
 static byte[] Gcm(byte[] keyBytes,byte[] nonce,byte[] aad,byte[] plaintext){IntPtr alg=IntPtr.Zero,key=IntPtr.Zero,obj=IntPtr.Zero;byte[] tag=new byte[16];GCHandle pn=GCHandle.Alloc(nonce,GCHandleType.Pinned),pa=GCHandle.Alloc(aad,GCHandleType.Pinned),pt=GCHandle.Alloc(tag,GCHandleType.Pinned);
  // Returns the ciphertext with the 16-byte tag appended. An empty plaintext still gets a one-byte
  // output buffer, but n comes back as 0, so the result is just the tag.
  try{Check(BCryptOpenAlgorithmProvider(out alg,"AES",null,0));byte[] g=Encoding.Unicode.GetBytes("ChainingModeGCM\0");Check(BCryptSetProperty(alg,"ChainingMode",g,g.Length,0));byte[] x=new byte[4];int r;Check(BCryptGetProperty(alg,"ObjectLength",x,4,out r,0));int sz=BitConverter.ToInt32(x,0);obj=Marshal.AllocHGlobal(sz);Check(BCryptGenerateSymmetricKey(alg,out key,obj,sz,keyBytes,keyBytes.Length,0));var i=new AuthInfo{size=Marshal.SizeOf(typeof(AuthInfo)),version=1,nonce=pn.AddrOfPinnedObject(),nonceLength=nonce.Length,aad=pa.AddrOfPinnedObject(),aadLength=aad.Length,tag=pt.AddrOfPinnedObject(),tagLength=tag.Length};byte[] output=new byte[Math.Max(1,plaintext.Length)];int n;Check(EncryptAes(key,plaintext,plaintext.Length,ref i,IntPtr.Zero,0,output,output.Length,out n,0));byte[] rc=new byte[n];Buffer.BlockCopy(output,0,rc,0,n);return Join(rc,tag);}
  finally{if(key!=IntPtr.Zero)BCryptDestroyKey(key);if(obj!=IntPtr.Zero)Marshal.FreeHGlobal(obj);if(alg!=IntPtr.Zero)BCryptCloseAlgorithmProvider(alg,0);pt.Free();pa.Free();pn.Free();}
 }
 /// <summary>
 /// Each 12-byte nonce is the 4-byte random prefix plus a big-endian counter. Counter 0 is reserved
 /// for the header tag, and frames start at 1. A 150000-byte input yields data frames 1–3 of 65536,
 /// 65536 and 18928 bytes, then footer 4 with frames=3. An empty input yields only footer 1 with
 /// frames=0. The finally block zeroes the key even if wrapping or encryption throws.
 /// </summary>
 public static byte[] Encode(byte[] plaintext){lock(Gate){byte[] key=Random(32);try{byte[] prefix=Random(4);var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();var header=new Dictionary<string,object>{{"version",1},{"suite","RSA-OAEP-256+A256GCM"},{"keyId",KeyId},{"wrappedKey",Convert.ToBase64String(Wrap(key))},{"fileId",Convert.ToBase64String(Random(16))},{"noncePrefix",Convert.ToBase64String(prefix)}};byte[] json=Encoding.UTF8.GetBytes(serializer.Serialize(header));byte[] preamble=Join(Magic,Big32(json.Length),json);byte[] digest;using(var sha=SHA256.Create())digest=sha.ComputeHash(preamble);using(var result=new MemoryStream()){result.Write(preamble,0,preamble.Length);byte[] headerTag=Gcm(key,Join(prefix,Big64(0)),preamble,new byte[0]);result.Write(headerTag,0,headerTag.Length);ulong sequence=1;int chunks=0;for(int offset=0;offset<plaintext.Length;offset+=65536){int count=Math.Min(65536,plaintext.Length-offset);byte[] chunk=new byte[count];Buffer.BlockCopy(plaintext,offset,chunk,0,count);Frame(result,key,prefix,digest,sequence++,2,chunk);++chunks;}byte[] footer=Encoding.UTF8.GetBytes(serializer.Serialize(new{frames=chunks,bytes=plaintext.Length}));Frame(result,key,prefix,digest,sequence,3,footer);return result.ToArray();}}finally{Array.Clear(key,0,key.Length);}}}
 /// <summary>
 /// The 13-byte frame header (sequence, type, payload length) is written in clear. GCM
 /// authenticates it together with the preamble digest, so frames cannot be moved to another file
 /// or reordered undetected.
 /// </summary>
 static void Frame(Stream output,byte[] key,byte[] prefix,byte[] digest,ulong sequence,byte type,byte[] payload){byte[] aad=Join(Big64(sequence),new byte[]{type},Big32(payload.Length));byte[] ciphertext=Gcm(key,Join(prefix,Big64(sequence)),Join(digest,aad),payload);output.Write(aad,0,aad.Length);output.Write(ciphertext,0,ciphertext.Length);}
 /// <summary>
 /// Rewinds the stream both before and after reading, so callers see position 0 afterwards.
 /// </summary>
 public static bool HasMagic(Stream input){input.Position=0;try{foreach(byte a in Magic){if(input.ReadByte()!=a)return false;}return true;}finally{input.Position=0;}}
 /// <summary>
 /// Walks one or more back-to-back containers. It requires header length 1–16384, frame sequences
 /// counting from 1, types 2 or 3 only, payloads up to 65536 and enough bytes for every 16-byte
 /// tag. A container ends at its type-3 frame. Tags are not verified, and an empty stream returns
 /// true.
 /// </summary>
 public static bool IsComplete(Stream input){input.Position=0;while(input.Position<input.Length){if(input.Length-input.Position<12)return false;foreach(byte a in Magic){if(input.ReadByte()!=a)return false;}int length=0;for(int i=0;i<4;++i)length=(length<<8)|input.ReadByte();if(length<1||length>16384||input.Length-input.Position<length+16)return false;input.Seek(length+16,SeekOrigin.Current);ulong expected=1;byte type;do{if(input.Length-input.Position<13)return false;ulong sequence=0;for(int i=0;i<8;++i)sequence=(sequence<<8)|(uint)input.ReadByte();type=(byte)input.ReadByte();int payload=0;for(int i=0;i<4;++i)payload=(payload<<8)|input.ReadByte();if(sequence!=expected++||(type!=2&&type!=3)||payload<0||payload>65536||input.Length-input.Position<payload+16)return false;input.Seek(payload+16,SeekOrigin.Current);}while(type!=0x03);}return true;}
 static readonly byte[] Magic=Encoding.ASCII.GetBytes("ARKLOG1\n");
 /// <summary>
 /// Serializes calls to Encode.
 /// </summary>
 static readonly object Gate=new object();
 /// <summary>
 /// Mirrors the CNG authenticated-cipher mode info structure, field for field, in native order.
 /// </summary>
 struct AuthInfo {
  public int size,version;
  public IntPtr nonce;public int nonceLength;
  public IntPtr aad;public int aadLength;
  public IntPtr tag;public int tagLength;
  public IntPtr mac;public int macLength;
  public int aadTotal;public long dataTotal;public int flags;
 }
 /// <summary>
 /// Mirrors the CNG OAEP padding info: a hash algorithm name pointer plus an optional label, which
 /// is left empty here.
 /// </summary>
 struct OaepInfo{public IntPtr algorithm,label;public int labelLength;}
}
