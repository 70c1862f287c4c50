/*
 * Manages a folder of capture files. It groups the files into records by base name, turns a record
 * into columns, rows and a details text for display, and deletes one record or everything in the
 * folder. CSV files are parsed by ReadCsv, other non-ETL captures go through CaptureFile.Read and
 * its report, and ETL files only get a note. Delete and Clear return how many deletions failed and
 * give the number of successes through the out parameter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace BmcKit {
public static class RecordStore {
 public static List<CaptureRecord> List(string directory) {
  if(!Directory.Exists(directory)) return new List<CaptureRecord>();
  HashSet<string> supported=new HashSet<string>(new[] {".etl",".pcapng",".pcap",".cap",".csv"},StringComparer.OrdinalIgnoreCase);
  // Files that share a base name, such as "a.pcapng" and "a.csv", form one record. Its time is the
  // newest write time among those files. Records are listed newest first, with ties ordered by
  // name.
  return Directory.EnumerateFiles(directory).Where(x=>supported.Contains(Path.GetExtension(x))).GroupBy(x=>Path.GetFileNameWithoutExtension(x),StringComparer.OrdinalIgnoreCase).Select(g=>new CaptureRecord{Name=g.Key,Files=g.ToList(),Time=g.Max(x=>File.GetLastWriteTime(x))}).OrderByDescending(x=>x.Time).ThenBy(x=>x.Name).ToList();
 }
 public static List<string[]> ReadCsv(string text) {
  // end closes the current field and resets closed, which marks a field whose closing quote has
  // already been seen.
  List<string[]> rows=new List<string[]>(); List<string> fields=new List<string>(); StringBuilder value=new StringBuilder(); bool quoted=false; bool closed=false; Action end=delegate() { fields.Add(value.ToString()); value.Clear(); closed=false; };
  for(int i=0;i<text.Length;i++) {
   char ch=text[i];
   // A byte order mark is skipped only at the very start of the text.
   if(i==0 && ch=='\uFEFF') continue;
   if(quoted) {
    if(ch=='"') {
     // Inside quotes, a doubled quote stands for one literal quote, so "a""b" yields a"b.
     if(i+1<text.Length && text[i+1]=='"') { value.Append('"'); i++; }
     else { quoted=false; closed=true; }
    } else value.Append(ch);
    continue;
   }
   // A comma ends a field, and CR, LF or CRLF ends a row, so a blank line adds a row holding one
   // empty field.
   if(ch==',') end();
   else if(ch=='\r' || ch=='\n') { end(); rows.Add(fields.ToArray()); fields.Clear(); if(ch=='\r' && i+1<text.Length && text[i+1]=='\n') i++; }
   else {
    // After a closing quote only a comma or a line break may follow, so "ab"c is rejected.
    if(closed) throw new InvalidDataException(L.T("CSV 引号后的字段格式错误。","CSV field is malformed after a quote."));
    if(ch=='"') {
     // A quote may only open a field that is still empty.
     if(value.Length!=0) throw new InvalidDataException(L.T("CSV 引号位置错误。","CSV quote in the wrong place."));
     quoted=true;
    } else value.Append(ch);
   }
  }
  if(quoted) throw new InvalidDataException(L.T("CSV 引号未闭合。","CSV quote is not closed."));
  // Keeps the last row when the text has no trailing newline, including a lone "" field. Empty
  // text yields no rows.
  if(value.Length>0 || fields.Count>0 || closed) { end(); rows.Add(fields.ToArray()); }
  return rows;
 }
 public static int Delete(CaptureRecord record,out int deleted) {
  deleted=0; int failed=0;
  foreach(string file in record.Files) {
   // A file that is already gone still counts as deleted. Resetting attributes first lets
   // read-only files be removed.
   try { if(File.Exists(file)) { File.SetAttributes(file,FileAttributes.Normal); File.Delete(file); } deleted++; }
   catch(IOException) { failed++; }
   catch(UnauthorizedAccessException) { failed++; }
  }
  return failed;
 }
 public static int Clear(string directory,out int deleted) {
  deleted=0; int failed=0;
  if(!Directory.Exists(directory)) return 0;
  // ToList snapshots every file, including those in subfolders, before any deletion starts.
  foreach(string file in Directory.EnumerateFiles(directory,"*",SearchOption.AllDirectories).ToList()) {
   try { File.SetAttributes(file,FileAttributes.Normal); File.Delete(file); deleted++; }
   catch(IOException) { failed++; }
   catch(UnauthorizedAccessException) { failed++; }
  }
  foreach(string dir in Directory.EnumerateDirectories(directory).ToList()) {
   // Failures on subfolders are swallowed and not added to the failed count.
   try { Directory.Delete(dir,true); } catch(IOException) { } catch(UnauthorizedAccessException) { }
  }
  return failed;
 }
 public static RecordData Read(CaptureRecord record,HashSet<string> locals) {
  RecordData data=new RecordData(); string file=record.Readable;
  data.Details=L.F("记录：{0}\r\n时间：{1}\r\n\r\n{2}","Record: {0}\r\nTime: {1}\r\n\r\n{2}",record.Name,record.Time.ToString("yyyy-MM-dd HH:mm:ss"),string.Join("\r\n",record.Files.Select(x=>L.F("{0}  （{1} 字节）","{0}  ({1} bytes)",x,new FileInfo(x).Length.ToString("N0"))).ToArray()));
  if(Path.GetExtension(file).Equals(".etl",StringComparison.OrdinalIgnoreCase)) {
   // ETL records return early with a single note column and no rows.
   data.Columns=new string[] {L.T("提示","Note")}; data.Details+=L.T("\r\n\r\n此记录只有原始 ETL。点击“转换并查看”在软件中分析。","\r\n\r\nThis record has only the raw ETL. Click \"Convert and view ETL\" to analyze it here."); return data;
  }
  // 134217728 bytes is 128 MB, and the size is checked before the file is read.
  if(new FileInfo(file).Length>134217728L) throw new InvalidDataException(L.T("记录超过 128 MB，请分段后再查看。","The record is over 128 MB; split it before viewing."));
  if(Path.GetExtension(file).Equals(".csv",StringComparison.OrdinalIgnoreCase)) {
   List<string[]> parsed=ReadCsv(File.ReadAllText(file,Encoding.UTF8));
   if(parsed.Count==0) { data.Columns=new string[] {L.T("空记录","Empty record")}; return data; }
   data.Columns=parsed[0];
   // The first row is the header. Every data row must match its column count, which may be at most
   // 40.
   if(data.Columns.Length==0 || data.Columns.Length>40 || parsed.Skip(1).Any(x=>x.Length!=data.Columns.Length)) throw new InvalidDataException(L.T("CSV 列数不一致或过多。","The CSV has uneven or too many columns."));
   // The reported count covers all data rows, even when only 10000 are shown.
   data.Rows=parsed.Skip(1).Take(10000).ToList(); data.Details+=L.F("\r\n\r\n读取 CSV：{0} 行；最多展示前 10000 行。","\r\n\r\nCSV read: {0} rows; at most the first 10000 are shown.",parsed.Count-1);
  } else {
   Report report=CaptureFile.Read(file,locals);
   data.Columns=new [] {L.T("地址 / 状态","Address / state"),"MAC",L.T("设备角色","Role"),"VLAN",L.T("发现依据","Evidence"),L.T("可信程度","Confidence"),L.T("掩码","Mask"),L.T("次数","Count"),L.T("本机","This laptop"),L.T("识别线索","Identity hints")};
   // Rows follow the order of report.Sorted and are capped at 10000.
   data.Rows=report.Sorted().Take(10000).Select(f=>new[] {L.D(f.Ip),f.Mac,L.D(f.Role),L.D(f.Vlan),L.D(f.EvidenceText),L.D(f.Confidence),f.Mask,f.Count.ToString(),L.D(f.Local?"是":"否"),L.D(report.IdentityFor(f.Mac))}).ToList();
   data.Details+=L.F("\r\n\r\n{0}\r\n最多展示前 10000 条地址线索。","\r\n\r\n{0}\r\nAt most the first 10000 address clues are shown.",report.Summary());
  }
  return data;
 }
}
}
