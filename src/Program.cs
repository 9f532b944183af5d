/*
 * Starts the launcher window once per install folder, or, given "--self-test" and a log path, runs
 * checks on UpdateFiles and Manifest instead. Single-instance is enforced by a named mutex whose
 * suffix is a SHA-256 hash of the lowercased base directory. SelfTest works in a throwaway temp
 * folder and writes PASS or the exception text to the log.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The self-test returns its exit code before any TLS or UI setup.
        if (args.Length == 2 && args[0] == "--self-test") return SelfTest(args[1]);
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        string appId;
        // Hashing the path gives a fixed 64-hex-character name, so copies in different folders run
        // side by side while case variants of one path share a mutex.
        using(SHA256 sha=SHA256.Create())appId=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(AppDomain.CurrentDomain.BaseDirectory.ToLowerInvariant()))).Replace("-","");
        bool created;
        using(Mutex mutex=new Mutex(true,"Local\\ChmatakovLauncher-"+appId,out created))
        {
            // A second instance in the same folder shows a message and exits with 0.
            if(!created){MessageBox.Show("Spouštěč už běží.","Chmatákov 2");return 0;}
            try{Application.Run(new LauncherForm());return 0;}
            catch(Exception ex){MessageBox.Show(ex.Message,"Chmatákov 2");return 1;}
            finally{mutex.ReleaseMutex();}
        }
    }

    private static int SelfTest(string log)
    {
        // The GUID folder keeps concurrent runs apart, and the finally block deletes its files and
        // then the folder.
        string dir=Path.Combine(Path.GetTempPath(),"ChmatakovLauncherTest-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string game=Path.Combine(dir,"game.exe"),update=Path.Combine(dir,"update.tmp");
            File.WriteAllText(game,"old game");
            File.WriteAllText(update,"MZnew game");
            try{UpdateFiles.Install(update,game,new string('0',64));throw new Exception("Accepted wrong hash");}
            catch(InvalidDataException){}
            // A rejected install must leave the existing game file untouched.
            if(File.ReadAllText(game)!="old game")throw new Exception("Corrupted old game on rejected update");
            UpdateFiles.Install(update,game,UpdateFiles.Hash(update));
            // A successful install must also consume the update file.
            if(File.ReadAllText(game)!="MZnew game"||File.Exists(update))throw new Exception("Atomic replacement failed");
            File.WriteAllText(update,"not exe");
            try{UpdateFiles.Install(update,game,UpdateFiles.Hash(update));throw new Exception("Accepted invalid EXE");}
            catch(InvalidDataException){}   // Hash matches, but the PE check prevents replacing the working EXE.
            string gameHash=UpdateFiles.Hash(game);
            Manifest.Parse("{\"version\":\"167\",\"url\":\"https://updates.example/game.exe\",\"sha256\":\""+gameHash+"\"}");
            // An empty object must throw InvalidDataException.
            try{Manifest.Parse("{}");throw new Exception("Accepted invalid manifest");}
            catch(InvalidDataException){}
            File.WriteAllText(log,"PASS: manifest validation, rejected hash preserves game, atomic replacement, invalid EXE rejected.");
            return 0;
        }
        catch(Exception ex){File.WriteAllText(log,ex.ToString());return 1;}
        finally{foreach(string f in Directory.GetFiles(dir)) File.Delete(f);Directory.Delete(dir);}
    }
}
