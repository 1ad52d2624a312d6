using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace DMAIProSetup
{
    /// <summary>One file to download: its place in the install folder, where it comes from and how far it is.</summary>
    internal class Job
    {
        public string Name;
        public string Url;
        public string Sha256;
        public long Size;
        public long Done;
        public long LastDone;
        public double Speed;
        public string Status = "Waiting";
    }

    /// <summary>The online setup. Pinned's online values are empty or 0 when this setup carries everything; then
    /// Active and Light are false and nothing is downloaded.</summary>
    internal static class Online
    {
        public static volatile bool Paused;

        /// <summary>The program and tools come in the payload; only the AI models of Pinned.ModelIndex are downloaded.</summary>
        public static bool Light
        {
            get { return Pinned.IndexSize > 0 && Pinned.IndexSha256.Length > 0; }
        }

        /// <summary>Something is downloaded: the models (Light), or the program's own package from OnlineBase too.</summary>
        public static bool Active
        {
            get { return Light || (Pinned.OnlineBase.Length > 0 && Pinned.AppPakSize > 0 && Pinned.AppPakSha256.Length > 0); }
        }

        private static string Cache(Installer ins)
        {
            return Path.Combine(ins.Dir, "setup-download");
        }

        /// <summary>Before Install: a full online setup first fetches the program's package, which then serves as the
        /// payload.</summary>
        public static void Prepare(Installer ins)
        {
            if (Light)
            {
                return;
            }
            Directory.CreateDirectory(Cache(ins));
            Job app = new Job { Name = "DMAIPro.pak.001", Url = Pinned.OnlineBase.TrimEnd('/') + "/DMAIPro.pak.001", Sha256 = Pinned.AppPakSha256, Size = Pinned.AppPakSize };
            Download(ins, app, Path.Combine(Cache(ins), app.Name));
            Payload.Folder = Cache(ins);
        }

        /// <summary>The files of Pinned.ModelIndex that the check asked for ("F" rows) and that are not complete yet.</summary>
        public static List<Job> Jobs(Installer ins)
        {
            List<string> wanted = new List<string>();
            foreach (string[] c in ins.Checks)
            {
                if (c[0] == "F" && c.Length > 1)
                {
                    wanted.Add(c[1]);
                }
            }
            List<Job> jobs = new List<Job>();
            foreach (string line in Pinned.ModelIndex.Split('\n'))
            {
                string[] f = line.Split('\t');
                if (f.Length < 4 || !wanted.Contains(f[0]))
                {
                    continue;
                }
                Job j = new Job { Name = f[0], Size = long.Parse(f[1]), Sha256 = f[2], Url = f[3] };
                FileInfo have = new FileInfo(Target(ins, j));
                if (!have.Exists || have.Length != j.Size)
                {
                    jobs.Add(j);
                }
            }
            return jobs;
        }

        public static void DownloadAll(Installer ins, List<Job> jobs, Action<Job> done)
        {
            foreach (Job j in jobs)
            {
                Download(ins, j, Target(ins, j));
                if (done != null)
                {
                    done(j);
                }
            }
        }

        /// <summary>Removes what only the download needed.</summary>
        public static void Clean(Installer ins)
        {
            if (Directory.Exists(Cache(ins)))
            {
                Directory.Delete(Cache(ins), true);
            }
        }

        private static string Target(Installer ins, Job j)
        {
            return Path.Combine(ins.Dir, j.Name.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>Fetches j into file through file.part: a part left by a broken download is continued, and the file is
        /// kept only when its size and SHA-256 are the ones given.</summary>
        private static void Download(Installer ins, Job j, string file)
        {
            string part = file + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have > j.Size)
            {
                File.Delete(part);
                have = 0;
            }
            j.Status = "Downloading";
            try
            {
                if (have < j.Size)
                {
                    HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(j.Url);
                    if (have > 0)
                    {
                        rq.AddRange(have);
                    }
                    using (HttpWebResponse resp = (HttpWebResponse)rq.GetResponse())
                    using (Stream src = resp.GetResponseStream())
                    using (FileStream dst = new FileStream(part, resp.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create))
                    {
                        j.Done = dst.Length;
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            while (Paused && !ins.Cancel)
                            {
                                Thread.Sleep(200);
                            }
                            if (ins.Cancel)
                            {
                                throw new OperationCanceledException("The download was stopped; Setup goes on where it stopped next time.");
                            }
                            if (j.Done + n > j.Size)
                            {
                                throw new InvalidDataException(j.Name + ": the download is larger than expected.");
                            }
                            dst.Write(buf, 0, n);
                            j.Done += n;
                        }
                    }
                }
                if (new FileInfo(part).Length != j.Size)
                {
                    throw new IOException(j.Name + ": the download is incomplete; start Setup again to go on.");
                }
                j.Status = "Checking";
                string sum;
                using (FileStream f = File.OpenRead(part))
                using (SHA256 sha = SHA256.Create())
                {
                    sum = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
                }
                if (sum != j.Sha256)
                {
                    File.Delete(part);
                    throw new InvalidDataException(j.Name + ": the downloaded file is not the genuine one (its fingerprint differs).");
                }
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                File.Move(part, file);
                j.Done = j.Size;
                j.Status = "Done";
                ins.Log.AppendLine("downloaded " + j.Name);
            }
            catch
            {
                j.Status = "Failed";
                throw;
            }
        }
    }
}
