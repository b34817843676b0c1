/*
 * Builds a signed release manifest from a prepared sync folder and writes it into a separate
 * metadata folder. Publish checks the paths, the version and the signing key, then holds an
 * exclusive lock file while it gathers files through the recursive Collect, plus an optional
 * client executable and bootstrap under fixed names. Each file's path, size and SHA-256 go into a
 * format-2 XML manifest, which is signed and stored under a folder named by the manifest's own
 * hash. current.xml is written last; it names that generation and holds the version that the next
 * publish must exceed.
 */
namespace LifLauncher{
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Security.Cryptography;using System.Text;using System.Threading;using System.Windows.Forms;
using System.Xml.Linq;
public static class Publisher{
    public static string Publish(string sync,string output,long version,string privateKey,string clientExe,string bootstrap){
        sync=Path.GetFullPath(sync); output=Path.GetFullPath(output);
        if(!Directory.Exists(sync))throw new IOException("The sync folder is missing. Run the addon builder first.");
        Files.NoLinks(sync); Files.NoLinks(output);
        // The separator is appended before the prefix test, so an output of C:\sync2 is not taken
        // as inside C:\sync, but C:\sync\meta is.
        if(output.Equals(sync,StringComparison.OrdinalIgnoreCase) || output.StartsWith(sync.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Metadata must be outside the client sync folder.");
        if(version<=0)throw new ArgumentException("The release version must be a positive, increasing integer.");
        using(var rsa=Files.Rsa(privateKey)){
            string embedded=Program.Resource("release-public.xml");
            // The key check runs only when the launcher embeds a public key, and it compares the
            // public half as XML text.
            if(embedded.Length>0 && rsa.ToXmlString(false)!=embedded.Trim())throw new InvalidDataException("The signing key does not match the public key embedded in this launcher.");
            Directory.CreateDirectory(output);string lockPath=Path.Combine(output,"publish.lock");Files.NoLinks(lockPath);
            // FileShare.None makes a second publish into the same output fail to open the lock
            // while this one holds it until return.
            using(var single=new FileStream(lockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                string crashPath=Path.Combine(output,"current.xml");Files.NoLinks(crashPath);
                // The check is strict: if the last version is 7, publishing 7 throws and
                // publishing 8 proceeds.
                if(File.Exists(crashPath)&&version<=(long)Files.Xml(File.ReadAllBytes(crashPath)).Root.Attribute("version"))throw new InvalidDataException("The release number must exceed the last published version.");
                var sources=new SortedDictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                var directories=new List<string>();
                // The explicit executable is passed so that Collect skips it under its own name if
                // it lies in sync, since it is re-added below as yo_cm_client.exe.
                Collect(sync,sync,sources,string.IsNullOrEmpty(clientExe)?null:Path.GetFullPath(clientExe),directories);
                if(!string.IsNullOrEmpty(clientExe)){
                    if(!File.Exists(clientExe))throw new IOException("The prepared client executable is missing.");
                    // The first two bytes must be 0x4D 0x5A, the ASCII letters MZ.
                    using(var check=File.OpenRead(clientExe)){if(check.ReadByte()!=0x4D||check.ReadByte()!=0x5A)throw new InvalidDataException("The client file has no MZ header.");}
                    sources["yo_cm_client.exe"]=Path.GetFullPath(clientExe);
                }
                if(!string.IsNullOrEmpty(bootstrap)){
                    if(File.ReadAllText(bootstrap).IndexOf("SyncUpdater",StringComparison.OrdinalIgnoreCase)>=0)throw new InvalidDataException("The bootstrap still contains the legacy SyncUpdater.");
                    // Collect skips a top-level main.cs, so this entry is the only source of that
                    // name.
                    sources["main.cs"]=Path.GetFullPath(bootstrap);
                }
                if(sources.Count==0)throw new IOException("The sync folder contains no files to publish.");
                var doc=new XElement("release",new XAttribute("format","2"),new XAttribute("version",version));
                // The directories are sorted, and the sources come from a sorted dictionary, so
                // manifest order does not depend on file system enumeration order.
                foreach(string path in directories.OrderBy(p=>p,StringComparer.OrdinalIgnoreCase))doc.Add(new XElement("directory",new XAttribute("path",path)));
                foreach(var item in sources){
                    Files.NoLinks(item.Value);Files.ValidateRelative(item.Key);
                    string hash=Files.HashFile(item.Value);long size=new FileInfo(item.Value).Length;
                    // A source must be the same file its manifest path resolves to inside sync, so
                    // the explicit executable and bootstrap must already sit in sync under their
                    // fixed names.
                    if(!Path.GetFullPath(item.Value).Equals(Files.SafePath(sync,item.Key),StringComparison.OrdinalIgnoreCase))throw new IOException("Direct-download files must be prepared inside sync: "+item.Key);
                    doc.Add(new XElement("file",new XAttribute("path",item.Key),new XAttribute("size",size),new XAttribute("sha256",hash)));
                }
                byte[] manifest=Files.Bytes(new XDocument(doc));if(manifest.Length>4194304)throw new IOException("The manifest exceeds the 4 MiB limit.");
                // The signed bytes pass through Files.ReadRelease with the public key before any
                // release file is written.
                byte[] signature=rsa.SignData(manifest,"SHA256");Files.ReadRelease(manifest,signature,rsa.ToXmlString(false));
                // The generation is the manifest's hash, so a different manifest goes to a
                // different folder.
                string gen=Files.Hash(manifest);
                Files.Atomic(Files.SafePath(output,"releases/"+gen+"/manifest.xml"),manifest);
                Files.Atomic(Files.SafePath(output,"releases/"+gen+"/manifest.sig"),signature);
                // current.xml is written after both release files, so it names only a generation
                // whose files were already written.
                Files.Atomic(crashPath,Files.Bytes(new XDocument(new XElement("current",new XAttribute("generation",gen),new XAttribute("version",version)))));
                return gen;
            }
        }
    }
    /// <summary>
    /// Walks dir recursively, adding each accepted file to sources keyed by its slash-separated
    /// path relative to root, and each subfolder to directories; rejected entries throw.
    /// </summary>
    static void Collect(string root,string dir,SortedDictionary<string,string> sources,string explicitExe,List<string> directories){
        Files.NoLinks(dir);
        foreach(string path in Directory.GetFiles(dir)){
            if(explicitExe!=null&&Path.GetFullPath(path).Equals(explicitExe,StringComparison.OrdinalIgnoreCase))continue;
            // For root C:\sync and file C:\sync\a\b.txt, the relative path is a/b.txt.
            string rel=path.Substring(root.TrimEnd('\\','/').Length+1).Replace('\\','/');
            if(rel.Equals("main.cs",StringComparison.OrdinalIgnoreCase))continue;
            if(rel==".gitkeep")throw new IOException("Remove the repository placeholder from the prepared sync folder.");
            var ext=Path.GetExtension(path).ToLowerInvariant();
            // Executables, scripts and key or certificate files are rejected outright.
            if(new[]{".exe",".bat",".cmd",".ps1",".vbs",".pfx",".p12",".pem",".key"}.Contains(ext))throw new IOException("This file needs explicit publisher handling; remove it from sync: "+rel);
            Files.NoLinks(path);if(sources.ContainsKey(rel))throw new IOException("Duplicate path: "+rel);sources.Add(rel,path);
        }
        foreach(string d in Directory.GetDirectories(dir)){
            string rel=d.Substring(root.TrimEnd('\\','/').Length+1).Replace('\\','/');
            // The full relative path is compared, so these names are refused only directly under
            // root.
            if(rel.Equals("_launcher",StringComparison.OrdinalIgnoreCase)||rel.Equals("addon_patches",StringComparison.OrdinalIgnoreCase)||rel.Equals("sync_updater",StringComparison.OrdinalIgnoreCase))throw new IOException("Server-only directory found in sync: "+rel);
            directories.Add(rel);
            Collect(root,d,sources,explicitExe,directories);
        }
    }
}
}
