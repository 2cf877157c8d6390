// Stand-in for the Windows shell's COM object Shell.Application, for Mono where COM activation is
// not supported. Only what Shell.Apps calls: NameSpace("shell:AppsFolder").Items(), each item with
// Name and Path. The apps are this desktop's registered applications, the *.desktop files of the
// XDG data folders; Path is the file's full path, which stubs/explorer.exe knows how to start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Shell
{
    public class Application {
        public Folder NameSpace(string dir) { return dir == "shell:AppsFolder" ? new Folder() : null; }
    }

    public class Folder {
        public IEnumerable<Item> Items() {
            string home = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), dirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
            if (string.IsNullOrEmpty(home)) home = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".local/share");
            if (string.IsNullOrEmpty(dirs)) dirs = "/usr/local/share:/usr/share";
            return new[] { home }.Concat(dirs.Split(':')).Select(d => Path.Combine(d, "applications")).Where(Directory.Exists)
                .SelectMany(d => Directory.GetFiles(d, "*.desktop", SearchOption.AllDirectories))
                .Select(f => new Item { Path = f, Name = File.ReadLines(f).Where(l => l.StartsWith("Name=")).Select(l => l.Substring(5).Trim()).FirstOrDefault() })
                .ToList();
        }
    }

    public class Item { public string Name { get; set; } public string Path { get; set; } }
}
