/*
 * Checks a client release manifest's shape and paths, verifies its RSA signature, and checks
 * downloaded files against each entry's size and SHA-256 hash. Authenticate calls Validate first,
 * so the signed text is built only from entries whose hashes, sizes and paths already passed.
 * NoLinks walks a storage tree and rejects reparse points, the root included. The methods share no
 * state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class Common {
  public static JavaScriptSerializer Json() { return new JavaScriptSerializer{MaxJsonLength=16000000}; }
  /// <summary>
  /// Returns 64 uppercase hex digits with no separators; Valid compares them case-insensitively.
  /// </summary>
  public static string Hash(string p){using(var f=File.OpenRead(p))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(f)).Replace("-","");}
  /// <summary>
  /// The existence and length checks short-circuit before the whole file is hashed.
  /// </summary>
  public static bool Valid(string p,Entry e){return File.Exists(p) && new FileInfo(p).Length==e.Bytes && Hash(p).Equals(e.Hash,StringComparison.OrdinalIgnoreCase);}
  public static void Validate(Manifest m){
    // Id must be 8 digits, dash, 6 digits, dash, 8 lowercase hex digits, e.g.
    // 12345678-123456-abcdef01.
    if(m==null || m.Schema!=1 || m.Channel!="Client" || !Regex.IsMatch(m.Id??"","^\\d{8}-\\d{6}-[a-f0-9]{8}$") || m.Files==null || m.Files.Length==0) throw new Exception("Invalid client release.");
    var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var e in m.Files){
      if(e==null || string.IsNullOrEmpty(e.Path) || e.Bytes<0 || !Regex.IsMatch(e.Hash??"","^[a-fA-F0-9]{64}$")) throw new Exception("Invalid file metadata.");
      if(e.Path.Contains('\\') || e.Path.Any(c=>c<32 || ":<>\"|?*".Contains(c))) throw new Exception("Unsafe file path.");
      // Leading, trailing or doubled slashes yield empty parts, which throw; device names match
      // with or without an extension, e.g. "nul.txt".
      foreach(var part in e.Path.Split('/')) if(part==""||part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" ")||Regex.IsMatch(part,"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])($|\\.)",RegexOptions.IgnoreCase)) throw new Exception("Unsafe path component.");
      if(Regex.IsMatch(e.Path,"(^|/)(Saves|Accounts|Config|Profiles|ProvenanceJournal|Backups|Logs|ClientProof)(/|$)|(^|/)(ServUO.exe|Scripts.dll|settings.*.json)$",RegexOptions.IgnoreCase)) throw new Exception("Private file in client release.");
      // The set ignores case, so "a/B" and "A/b" count as duplicates.
      if(!seen.Add(e.Path)) throw new Exception("Duplicate path.");
    }
    // Every ancestor prefix is looked up, so "x/y" plus "x/y/z" throws because "x/y" would be both
    // file and directory.
    foreach(var p in seen){ var q=p; while(q.Contains('/')){ q=q.Substring(0,q.LastIndexOf('/')); if(seen.Contains(q))throw new Exception("File/directory conflict.");}}
  }
  public static void Authenticate(Manifest m){
    Validate(m); var l=new List<string>{"ValnoTix-Client-v1",m.Id};
    // Lines keep manifest order and exact formatting and are joined with "\n" as UTF-8, so any
    // reordering or reformatting fails verification.
    foreach(var e in m.Files) l.Add(e.Hash.ToUpperInvariant()+"\t"+e.Bytes.ToString(CultureInfo.InvariantCulture)+"\t"+e.Path);
    using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString("<RSAKeyValue><Modulus>2zfu97iraMi0lzE3g2IpXhem/SRqH/ifldWaG6H32gc/vXJn+KsUkrczp5P8f7dfIJoLVrj4Eq1DFThs6gjmMuYEUpo7yyLp7N+r1SuKG4bcPBQU8RwITCACcnXNAyjG9JVXyqIdphSjLoA4zTq9LNk5PdNbDKr8v0ni7Pv4ZM9aggDwAIUBrcTWxfWnWw0cCTVIooi/JebzTYiB4yWnJJXGD5ZkE2IcID42c1AjBOmNdAoB9EoVLkTbh038CmA0sT/o2hOk+Db2PtL4NXjY/Xitv6+a6XJmHFuqhqqL7nUo78Wy/mpapMuVRuIyU4ahh1Pa6NSu4UmxdDZutLncBzKwsP91r+X49nVjpc5Hx8gCqJe+XIV7XhbRhpMySl6D9YkkgYE5GFbf0rruTv95fLN215Z2O7SuizRW0qxCGJQlUIzVWux5oyD+CiyoM8CO7ICxxQjgFTthu1FbPVVS9KMwogsDai+jV2+DupzIzCja4pdYGn2zyD9vGMb3QFbl</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
    if(string.IsNullOrEmpty(m.Signature) || !rsa.VerifyData(Encoding.UTF8.GetBytes(string.Join("\n",l)),"SHA256",Convert.FromBase64String(m.Signature))) throw new Exception("Untrusted release signature. Nothing installed.");
    }
  }
  /// <summary>
  /// Recursion reaches only non-link directories, since a link entry throws before Directory.Exists
  /// is checked.
  /// </summary>
  public static void NoLinks(string root){ if(!Directory.Exists(root))return; foreach(var p in Directory.GetFileSystemEntries(root)){ if((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new Exception("Linked paths are not allowed in updater storage.");
      if(Directory.Exists(p)) NoLinks(p);} if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)throw new Exception("Linked storage root.");
    }
  }
