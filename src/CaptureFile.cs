using System;
using System.Collections.Generic;
using System.IO;

namespace BmcKit
{
public static partial class CaptureFile
{
 // Reads a PCAPNG file block by block. Each section header sets the byte order and starts a new
 // list of interfaces; packets take their link type from the interface they name.
 static void ReadNg(BinaryReader br,Report r)
 {
  bool le=true;var links=new List<int>();
  while(br.BaseStream.Position<br.BaseStream.Length)
  {
   var head=ReadBytes(br,8);
   uint type=U32(head,0,le),length;byte[] body;
   if(type==0x0A0D0D0A)
   {
    // The byte-order magic follows the block length, so it is read before the length can be.
    var magic=ReadBytes(br,4);
    if(U32(magic,0,true)==0x1A2B3C4D) le=true;
    else if(U32(magic,0,false)==0x1A2B3C4D) le=false;
    else throw new InvalidDataException(L.T("不支持的抓包文件格式。","Unsupported capture file format."));
    length=U32(head,4,le);
    if(length<28||length%4!=0||length>16*1024*1024)throw new InvalidDataException(L.T("抓包文件块长度异常。","Abnormal capture block length."));
    ReadBytes(br,(int)length-12);links.Clear();continue;
   }
   length=U32(head,4,le);
   // Every block holds its type, its length twice and a body padded to 4 bytes; the limit also
   // keeps the cast to int below safe.
   if(length<12||length%4!=0||length>16*1024*1024)throw new InvalidDataException(L.T("抓包文件块长度异常。","Abnormal capture block length."));
   body=ReadBytes(br,(int)length-8);
   int data=body.Length-4;
   if(type==1)
   {
    if(data<8)throw new InvalidDataException(L.T("报文长度越界。","Packet length out of range."));
    links.Add(U16(body,0,le));
   }
   else if(type==6||type==2)
   {
    // Enhanced packet blocks carry a 32-bit interface ID, the obsolete packet block a 16-bit one;
    // both put the captured length at 12 and the packet at 20.
    if(data<20)throw new InvalidDataException(L.T("报文长度越界。","Packet length out of range."));
    int id=type==6?(int)U32(body,0,le):U16(body,0,le);long cap=U32(body,12,le);
    if(cap>data-20)throw new InvalidDataException(L.T("报文长度越界。","Packet length out of range."));
    Decode(body,20,(int)cap,Link(links,id),r);
   }
   else if(type==3)
   {
    // A simple packet block names no interface (it is the first) and no captured length: the
    // packet fills the block up to its original length.
    if(data<4)throw new InvalidDataException(L.T("报文长度越界。","Packet length out of range."));
    Decode(body,4,(int)Math.Min(U32(body,0,le),(uint)(data-4)),Link(links,0),r);
   }
  }
 }
 static int Link(List<int> links,int id)
 {
  if(id<0||id>=links.Count)throw new InvalidDataException(L.T("报文引用了未声明的接口。","A packet refers to an undeclared interface."));
  return links[id];
 }
}
}
