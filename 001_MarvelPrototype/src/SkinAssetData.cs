/*
 * Parses a binary skinned-mesh asset and throws on any malformed input rather than returning
 * partial data. It reads a four-character tag and a fixed count of 15 bones, each with a name,
 * three rest floats and a child index. Vertices follow, each with eight floats, two bone indices
 * and a weight, and then triangle indices.
 */
namespace MarvelPrototype;
using System;using System.IO;using System.Text;
internal sealed class SkinAssetData{internal string[] Names;internal float[] Rest;internal float[] Values;internal float[] Weights;internal int[] Children;internal int[] Bone0;internal int[] Bone1;internal int[] Triangles;internal int Count=>Bone0.Length;
/// <summary>
/// Names take 1–64 bytes of UTF-8. Child indices must be bones 0–14.
/// </summary>
internal static SkinAssetData Read(byte[] bytes){if(bytes==null)throw new ArgumentNullException("bytes");using(var r=new BinaryReader(new MemoryStream(bytes))){if(new string(r.ReadChars(4))!="SPM6"||r.ReadInt32()!=15)throw new InvalidDataException("Invalid SPM6 rig header");var m=new SkinAssetData{Names=new string[15],Rest=new float[45],Children=new int[15]};for(int i=0;i<15;i++){int len=r.ReadInt32();if(len<1||len>64)throw new InvalidDataException("Invalid bone name length");byte[] name=r.ReadBytes(len);if(name.Length!=len)throw new EndOfStreamException();m.Names[i]=Encoding.UTF8.GetString(name);for(int j=0;j<3;j++)m.Rest[i*3+j]=ReadFinite(r);m.Children[i]=r.ReadInt32();if(m.Children[i]<0||m.Children[i]>=15)throw new InvalidDataException("Invalid bone child");}
// Each vertex is 44 bytes: 8 floats, 2 ints and 1 float. For example, 100 vertices and 300 indices
// need exactly 5600 bytes left. The long casts keep that product from overflowing.
int vc=r.ReadInt32(),tc=r.ReadInt32();if(vc<3||vc>60000||tc<3||tc>300000||tc%3!=0)throw new InvalidDataException("Invalid mesh dimensions");if((long)vc*44+(long)tc*4!=r.BaseStream.Length-r.BaseStream.Position)throw new InvalidDataException("Truncated or trailing mesh payload");m.Values=new float[vc*8];m.Bone0=new int[vc];m.Bone1=new int[vc];m.Weights=new float[vc];m.Triangles=new int[tc];
// Both bone indices must be 0–14, and the weight must be between 0 and 1.
for(int i=0;i<vc;i++){for(int j=0;j<8;j++)m.Values[i*8+j]=ReadFinite(r);int b0=r.ReadInt32(),b1=r.ReadInt32();float w=ReadFinite(r);if(b0<0||b0>=15||b1<0||b1>=15||w<0||w>1)throw new InvalidDataException("Invalid skin weights");m.Bone0[i]=b0;m.Bone1[i]=b1;m.Weights[i]=w;}
for(int i=0;i<tc;i++){int v=r.ReadInt32();if(v<0||v>=vc)throw new InvalidDataException("Invalid triangle index");m.Triangles[i]=v;}return m;}}
/// <summary>
/// Rejects NaN and infinities in every float read.
/// </summary>
static float ReadFinite(BinaryReader r){float v=r.ReadSingle();if(float.IsNaN(v)||float.IsInfinity(v))throw new InvalidDataException("Nonfinite mesh coordinate");return v;}}
