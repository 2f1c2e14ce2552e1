/*
 * Reads, repairs and writes a line-based key=value configuration of root connection records
 * (DriverId, Host, Port, Token, DriverVersion) that sit alongside device setting blocks. Parse
 * splits the text into records whose raw text concatenates back to the input, and classifies each
 * one. Load uses that to pick roots, migrating a lone record without DriverId when a JSON device
 * manifest proves this driver is the only matching root, and falling back to the ".bak" copy when
 * the primary has no root for the driver. Save rewrites or appends root blocks while keeping
 * unrelated lines. Load and Save write only through Commit, which re-parses the candidate before
 * CommitValidated swaps it in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace VELLERA
{
    internal static class RootConfigurationStore
    {
        /// <summary>
        /// Accepts only a bare host: a DNS name, an IPv4 address or a bracketed IPv6 address such
        /// as "[::1]". Anything carrying a path, query, credentials, port or whitespace is refused
        /// before Uri.CheckHostName is consulted.
        /// </summary>
        internal static bool IsUsableHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host) || host.Any(char.IsWhiteSpace) || host.IndexOfAny(new[] { '/', '\\', '?', '#', '@', ';', '=' }) >= 0) return false;
            var type = Uri.CheckHostName(host);
            return type == UriHostNameType.Dns || type == UriHostNameType.IPv4 || (type == UriHostNameType.IPv6 && host.StartsWith("[") && host.EndsWith("]"));
        }
        internal enum RecordKind { ValidModernRoot, LegacyRootMissingDriverId, ValidDeviceSetting, LegacyDeviceSetting, Malformed, Unknown }
        /// <summary>
        /// Get returns an empty string for a missing key, so callers can test values without null
        /// checks. Complete needs a non-blank Host and Token and a Port from 1 to 65535; "0" or
        /// "70000" fail.
        /// </summary>
        internal sealed class Record { internal string Raw; internal readonly Dictionary<string,string> Fields=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); internal RecordKind Kind; internal bool DuplicateField; internal string Get(string key){string value; return Fields.TryGetValue(key,out value)?value:string.Empty;} internal bool HasConnectionFields{get{return Fields.ContainsKey("Host")||Fields.ContainsKey("Port")||Fields.ContainsKey("Token");}} internal bool Complete{get{ushort port;return !string.IsNullOrWhiteSpace(Get("Host"))&&ushort.TryParse(Get("Port"),out port)&&port>0&&!string.IsNullOrWhiteSpace(Get("Token"));}} }
        /// <summary>
        /// Text concatenates every record's Raw, so after Parse it reproduces the parsed input
        /// exactly. Commit relies on this round trip.
        /// </summary>
        internal sealed class Document { internal readonly List<Record> Records=new List<Record>(); internal IEnumerable<Record> Roots{get{return Records.Where(r=>r.Kind==RecordKind.ValidModernRoot);}} internal IEnumerable<Record> Legacy{get{return Records.Where(r=>r.Kind==RecordKind.LegacyRootMissingDriverId);}} internal string Text{get{return string.Concat(Records.Select(r=>r.Raw));}} }
        /// <summary>
        /// These keys make up a root block. A repeat of any of them marks a record duplicated, and
        /// Save regenerates them in this order.
        /// </summary>
        private static readonly string[] RootKeys={"DriverId","Host","Port","Token","DriverVersion"};
        internal static Document Parse(string content)
        {
            var document=new Document(); var block=new Record{Raw=string.Empty};
            // Classifies the finished block and starts a new one; a block with no raw text adds no
            // record. Device keys win first, then duplicates, then completeness. A block holding
            // only comments or blank lines becomes Unknown.
            Action close=()=>{if(block.Raw.Length==0)return; if(block.Fields.ContainsKey("DeviceID")||block.Fields.ContainsKey("DeviceType")) block.Kind=string.IsNullOrWhiteSpace(block.Get("DriverId"))?RecordKind.LegacyDeviceSetting:RecordKind.ValidDeviceSetting; else if(block.DuplicateField) block.Kind=RecordKind.Malformed; else if(block.Complete) block.Kind=string.IsNullOrWhiteSpace(block.Get("DriverId"))?RecordKind.LegacyRootMissingDriverId:RecordKind.ValidModernRoot; else block.Kind=block.HasConnectionFields||block.Fields.ContainsKey("DriverId")?RecordKind.Malformed:RecordKind.Unknown; document.Records.Add(block); block=new Record{Raw=string.Empty};};
            // Yields each line together with its own terminator, and bare terminators for blank
            // lines, e.g. "A=1\r\n\r\nB=2" gives "A=1\r\n", "\r\n" and "B=2". No text is lost.
            foreach(Match match in Regex.Matches(content??string.Empty,@"[^\r\n]+(?:\r\n|\r|\n|$)|\r\n|\r|\n")){
                // Key is empty when there is no '=' or the line starts with one, so such lines
                // never set a field.
                var raw=match.Value; var line=raw.Trim().TrimStart('\uFEFF'); var separator=line.IndexOf('='); var key=separator>0?line.Substring(0,separator).Trim():string.Empty;
                // A second DriverId always starts a new block. A repeated root key starts one only
                // once the current block is complete and has a DriverId; otherwise the repeat
                // stays and is flagged as a duplicate below.
                if(key.Equals("DriverId",StringComparison.OrdinalIgnoreCase)&&block.Fields.ContainsKey("DriverId")) close();
                else if(block.Complete&&block.Fields.ContainsKey("DriverId")&&block.Fields.ContainsKey(key)&&RootKeys.Contains(key,StringComparer.OrdinalIgnoreCase)) close();
                // A blank line ends a complete block and stays in that block's Raw.
                if(line.Length==0&&block.Complete){block.Raw+=raw;close();continue;}
                // A stray line without '=' keeps its text in the current block, while a separate
                // empty-Raw record marks the document malformed without changing Text.
                if(separator<=0&&line.Length!=0&&!line.StartsWith("#")&&!line.StartsWith("//")){block.Raw+=raw;document.Records.Add(new Record{Raw=string.Empty,Kind=RecordKind.Malformed});continue;}
                block.Raw+=raw; if(separator<=0)continue;
                var value=line.Substring(separator+1).Trim();
                if(block.Fields.ContainsKey(key)&&RootKeys.Contains(key,StringComparer.OrdinalIgnoreCase))block.DuplicateField=true;
                block.Fields[key]=value;
            }
            close();
            // Records sharing a DriverId (compared ordinally) are all demoted to Malformed, so
            // none of them counts as a root. Valid device settings are excluded and may share the
            // root's DriverId.
            foreach(var group in document.Records.Where(r=>r.Kind!=RecordKind.ValidDeviceSetting&&!string.IsNullOrWhiteSpace(r.Get("DriverId"))).GroupBy(r=>r.Get("DriverId"),StringComparer.Ordinal).Where(g=>g.Count()>1))foreach(var duplicate in group)duplicate.Kind=RecordKind.Malformed;
            return document;
        }
        /// <summary>
        /// Only labels the log entry; the caller's handling is the same either way.
        /// </summary>
        internal static bool IsExpected(Exception ex){return ex is IOException||ex is UnauthorizedAccessException||ex is SecurityException||ex is JsonReaderException||ex is FormatException||ex is ArgumentException;}
        internal static bool IsNonFatal(Exception ex){return !(ex is OutOfMemoryException||ex is StackOverflowException||ex is AccessViolationException||ex is ThreadAbortException);}
        /// <summary>
        /// Any non-fatal read or parse failure, including a missing file, is logged and turned into
        /// null.
        /// </summary>
        private static Document Read(string path,string driverId,string failureMarker,Action<string> log){try{return Parse(File.ReadAllText(path));}catch(Exception ex) when(IsNonFatal(ex)){log("[ROOT-CONFIG]["+failureMarker+"] DriverId=["+driverId+"] ErrorType=["+ex.GetType().Name+"] Expected=["+IsExpected(ex)+"]");return null;}}
        internal static List<Record> Load(string path,string driverId,Func<string,bool> isOnlyRoot,Action<string> log)
        {
            log("[ROOT-CONFIG][LOAD_START] DriverId=["+driverId+"]");
            // A null primary leaves no roots and a legacy count of zero, so the migration branch
            // is skipped.
            var primary=Read(path,driverId,"PRIMARY_INVALID",log); var roots=primary==null?new List<Record>():primary.Roots.ToList(); var legacy=primary==null?0:primary.Legacy.Count(); bool migrated=false;
            if(primary!=null&&primary.Records.Any(r=>r.Kind==RecordKind.Malformed)) log("[ROOT-CONFIG][PRIMARY_INVALID] DriverId=["+driverId+"] MalformedRecords=["+primary.Records.Count(r=>r.Kind==RecordKind.Malformed)+"] ValidRecordsRetained=["+roots.Count+"]");
            if(legacy>0)
            {
                log("[ROOT-CONFIG][LEGACY_DETECTED] DriverId=["+driverId+"] LegacyRoots=["+legacy+"]");
                // Migration runs only when exactly one legacy root exists, no record anywhere has
                // a DriverId, nothing is malformed or a legacy device setting, and isOnlyRoot
                // confirms ownership. Exceptions from isOnlyRoot are not caught here.
                if(legacy==1&&!string.IsNullOrWhiteSpace(driverId)&&!primary.Records.Any(r=>!string.IsNullOrWhiteSpace(r.Get("DriverId")))&&!primary.Records.Any(r=>r.Kind==RecordKind.Malformed||r.Kind==RecordKind.LegacyDeviceSetting)&&isOnlyRoot(driverId))
                {
                    // Prepends a "DriverId=<id>" line to the legacy record's raw text and
                    // re-parses the whole result, leaving every other byte unchanged.
                    var old=primary.Legacy.Single(); var updated=string.Concat(primary.Records.Select(r=>ReferenceEquals(r,old)?"DriverId="+driverId+Environment.NewLine+r.Raw:r.Raw)); var verified=Parse(updated);
                    var row=verified.Roots.SingleOrDefault(r=>r.Get("DriverId")==driverId);
                    // The re-parsed root must keep the same Host, Port and Token, or nothing is
                    // written.
                    if(row==null||!SameConnection(old,row))throw new InvalidDataException("Root migration validation failed.");
                    Commit(path,updated,verified);roots=verified.Roots.ToList();migrated=true;log("[ROOT-CONFIG][LEGACY_MIGRATED] DriverId=["+driverId+"] OriginalPreserved=[true]");
                }
                else log("[ROOT-CONFIG][AMBIGUOUS] DriverId=["+driverId+"] Reason=[SingletonOwnershipNotProven] ConfigurationRequired=["+!roots.Any(r=>r.Get("DriverId")==driverId)+"]");
            }
            // The backup is read only when the primary gives no root for this driver. Backup roots
            // are merged only for DriverIds not already present, and the primary file is not
            // modified.
            if(!roots.Any(r=>r.Get("DriverId")==driverId))
            {
                var backup=Read(path+".bak",driverId,"BACKUP_UNAVAILABLE",log);
                if(backup!=null){foreach(var row in backup.Roots)if(!roots.Any(r=>r.Get("DriverId")==row.Get("DriverId")))roots.Add(row);log("[ROOT-CONFIG][BACKUP_READ] DriverId=["+driverId+"] ValidRoots=["+backup.Roots.Count()+"] PrimaryUnchanged=[true]");if(!backup.Roots.Any())log("[ROOT-CONFIG][BACKUP_UNAVAILABLE] DriverId=["+driverId+"] Reason=[NoValidExplicitRoot]");}
            }
            // Degraded means no root for this driver has a usable host. Roots for other drivers
            // are still returned.
            bool degraded=!roots.Any(r=>r.Get("DriverId")==driverId&&IsUsableHost(r.Get("Host")));
            if(roots.Any(r=>r.Get("DriverId")==driverId&&!IsUsableHost(r.Get("Host"))))log("[ROOT-CONFIG][HOST_INVALID] DriverId=["+driverId+"] Reason=[BareIpOrHostnameRequired] StoredValuesPreserved=[true]");
            log("[ROOT-CONFIG]["+(degraded?"DEGRADED_START":"VALID")+"] DriverId=["+driverId+"] ValidRoots=["+roots.Count+"] LegacyRoots=["+legacy+"] Migrated=["+migrated+"] ConfigurationRequired=["+degraded+"]");
            return roots;
        }
        /// <summary>
        /// Ordinal comparison of the three connection fields; DriverId and DriverVersion are not
        /// compared.
        /// </summary>
        private static bool SameConnection(Record left,Record right){return new[]{"Host","Port","Token"}.All(k=>left.Get(k)==right.Get(k));}
        internal static void Save(string path,IEnumerable<Record> updates)
        {
            // A missing file or directory is treated as empty text, so a first save creates the
            // file. Other read errors propagate.
            string current; try{current=File.ReadAllText(path);}catch(FileNotFoundException){current=string.Empty;}catch(DirectoryNotFoundException){current=string.Empty;}
            var document=Parse(current);
            foreach(var update in updates)
            {
                // Each update must be complete and carry a DriverId, and no value may contain a
                // line break that would split the written line.
                if(!update.Complete||string.IsNullOrWhiteSpace(update.Get("DriverId"))) throw new InvalidDataException("Incomplete root save.");
                foreach(var value in update.Fields.Values)if(value.IndexOfAny(new[]{'\r','\n'})>=0)throw new InvalidDataException("Multiline root field rejected.");
                var matches=document.Records.Where(r=>r.Get("DriverId")==update.Get("DriverId")).ToList();
                var first=matches.FirstOrDefault();
                // A single valid root with an identical connection is left untouched, even if its
                // DriverVersion differs.
                if(matches.Count==1&&first.Kind==RecordKind.ValidModernRoot&&SameConnection(first,update))continue;
                // A new record is appended, starting with a line break when the existing text
                // lacks a trailing one, so the new DriverId line is not joined to the last line.
                if(first==null){first=new Record{Raw=string.Empty};if(document.Text.Length>0&&!document.Text.EndsWith("\n")&&!document.Text.EndsWith("\r"))first.Raw=Environment.NewLine;document.Records.Add(first);}
                // Keeps comments, blank lines and non-root keys from the matched record's text,
                // e.g. "# main\nDriverId=a\nHost=x\n" keeps "# main\n".
                var unrelated=Regex.Matches(first.Raw,@"[^\r\n]+(?:\r\n|\r|\n|$)|\r\n|\r|\n").Cast<Match>().Select(m=>m.Value).Where(line=>!RootKeys.Any(k=>Regex.IsMatch(line.TrimStart('\uFEFF'),@"^\s*"+k+@"\s*=",RegexOptions.IgnoreCase)));
                var prefix=string.Concat(unrelated); if(prefix.Length>0&&!prefix.EndsWith("\n")&&!prefix.EndsWith("\r"))prefix+=Environment.NewLine;
                // Writes all five root keys in RootKeys order; a missing DriverVersion is written
                // as an empty value. Any other records with the same DriverId are dropped.
                first.Raw=prefix+string.Join(Environment.NewLine,RootKeys.Select(k=>k+"="+update.Get(k)))+Environment.NewLine;
                foreach(var duplicate in matches.Skip(1))document.Records.Remove(duplicate);
            }
            var candidateText=document.Text;
            // Unchanged text means no write, no backup and no snapshot.
            if(candidateText==current)return;
            var validated=Parse(candidateText);
            // SingleOrDefault also throws if an update's DriverId matches more than one root.
            foreach(var update in updates){var row=validated.Roots.SingleOrDefault(r=>r.Get("DriverId")==update.Get("DriverId")); if(row==null||!SameConnection(row,update)) throw new InvalidDataException("Root save validation failed.");}
            Commit(path,candidateText,validated);
        }
        private static void Commit(string path,string candidate,Document validated)
        {
            // Refuses to write text that yields no valid root or does not re-parse to exactly the
            // same text.
            if(!validated.Roots.Any()||validated.Text!=candidate)throw new InvalidDataException("No valid root candidate.");
            CommitValidated(path,candidate);
        }
        /// <summary>
        /// Copies the existing file to a uniquely named snapshot, writes the .bak before the
        /// primary, then writes a temporary file with CreateNew, UTF-8 without BOM and a flush to
        /// disk. After reading it back to verify, it replaces or moves it into place. If replacing
        /// fails, the .bak already holds the candidate, and finally removes any leftover temp file.
        /// </summary>
        internal static void CommitValidated(string path,string candidate)
        {
            var directory=Path.GetDirectoryName(path);if(!string.IsNullOrWhiteSpace(directory))Directory.CreateDirectory(directory);
            if(File.Exists(path))File.Copy(path,path+".pre-hotfix_"+Guid.NewGuid().ToString("N"),false);
            PersistentTextFile.Write(path+".bak",candidate);
            var temp=path+".root_"+Guid.NewGuid().ToString("N")+".tmp";
            try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var bytes=new UTF8Encoding(false).GetBytes(candidate);stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
                if(File.ReadAllText(temp)!=candidate)throw new IOException("Root temporary verification failed.");
                if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
            finally{if(File.Exists(temp))File.Delete(temp);}
        }
        /// <summary>
        /// Reads the manifest from a fixed path; read and JSON errors propagate to the caller.
        /// </summary>
        internal static bool IsOnlyPersistedRoot(string driverId)
        {
            const string path="/user/Data/PyngDeviceManifest/DeviceManifest.cfg";
            var root=JObject.Parse(File.ReadAllText(path));
            return IsOnlyPersistedRoot(root,driverId);
        }
        /// <summary>
        /// Answers true only when exactly one device entry matches the make, model and driver GUID
        /// literals below and its Id equals driverId ordinally. A missing Devices object, a
        /// duplicate "$id", an unresolved "$ref", a non-object entry or an Id that differs from its
        /// property name gives false.
        /// </summary>
        internal static bool IsOnlyPersistedRoot(JObject manifest,string driverId)
        {
            var devices=manifest["Devices"] as JObject;if(devices==null)return false;
            var objects=new Dictionary<string,JObject>(StringComparer.Ordinal);
            // Indexes every "$id", including the root object's, so "$ref" values for devices and
            // their DriverInformation can be resolved.
            foreach(var item in manifest.Descendants().OfType<JObject>().Concat(new[]{manifest}))
            {
                var identifier=(string)item["$id"];
                if(identifier==null)continue;
                if(objects.ContainsKey(identifier))return false;
                objects.Add(identifier,item);
            }
            var roots=new List<string>();
            foreach(var property in devices.Properties().Where(p=>!p.Name.StartsWith("$")))
            {
                var item=property.Value as JObject;if(item==null)return false;
                var reference=(string)item["$ref"];
                if(reference!=null&&!objects.TryGetValue(reference,out item))return false;
                if(!string.Equals((string)item["Make"],"BRARELIO",StringComparison.OrdinalIgnoreCase)||!string.Equals((string)item["Model"],"WELNOLIN",StringComparison.OrdinalIgnoreCase))continue;
                var info=item["DriverInformation"] as JObject;if(info==null)continue;
                var infoReference=(string)info["$ref"];
                if(infoReference!=null&&!objects.TryGetValue(infoReference,out info))return false;
                if(!string.Equals((string)info["DriverGuid"],"brarelio.welnolin.tcpclient.brarelio",StringComparison.OrdinalIgnoreCase))continue;
                // The Id must equal the property name under Devices, so a reference cannot report
                // a different device's identity.
                var id=(string)item["Id"];if(id!=property.Name||string.IsNullOrWhiteSpace(id))return false;
                roots.Add(id);
            }
            return roots.Count==1&&roots[0]==driverId;
        }
    }
}
