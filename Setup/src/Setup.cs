/*
 * Installs two embedded payload files and a version marker into a plugin folder under the common
 * program files VST2 directory. Main requires a 64-bit OS and no running host process, asks for
 * confirmation, then takes a machine-wide mutex so only one install runs, checks the host again
 * and calls Install. Install refuses an existing folder that is a reparse point, holds unmanaged
 * entries, or has an unreadable or newer marker. It writes and verifies files in a staging folder,
 * moves any old folder to a backup, moves the stage into place, and moves the backup back if that
 * move fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class Setup
{
    internal const string Release="0.2.0";
    /// <summary>
    /// The marker holds exactly two lines, Product and the release string, written by Install and
    /// checked on later runs.
    /// </summary>
    private const string Marker="ark-melody.version";
    private const string Product="BRASATO.ArkMelody.VST2.41524D4C";
    /// <summary>
    /// Index i here pairs with Payload(i), so index 0 must stay the plugin file.
    /// </summary>
    static readonly string[] Files=new[]{"Ark Melody.dll","ArkMelody.Engine.bin"};

    /// <summary>
    /// Returns 0 when installed, 1 when cancelled, and 2 for any failure, whose message is shown.
    /// </summary>
    [STAThread] static int Main()
    {
        Application.EnableVisualStyles();
        try
        {
            if(!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("O Ark Melody precisa de Windows de 64 bits.");
            if(HostOpen()) throw new InvalidOperationException("Salve seu projeto e feche o FL Studio antes de executar o instalador. Nenhuma alteração foi feita.");
            var common=Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            var vst=Path.Combine(common,"VST2");
            var dialogTarget=Path.Combine(vst,"Ark Melody");
            if(MessageBox.Show("Instalar ou atualizar o Ark Melody 0.2.0 (VST2 x64)?\n\n"+dialogTarget+"\n\nA instalação usa o mesmo nome e local nas próximas versões.","Ark Melody",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK) return 1;
            bool owner;
            using(var mutex=new Mutex(false,@"Global\BRASATO.ArkMelody.Setup"))
            {
                // WaitOne(0) never blocks, and an abandoned mutex still grants ownership, so it
                // counts as acquired.
                try{owner=mutex.WaitOne(0);}
                catch(AbandonedMutexException){owner=true;}
                if(!owner) throw new InvalidOperationException("Já existe outra instalação do Ark Melody em andamento.");
                try{if(HostOpen()) throw new InvalidOperationException("Feche o FL Studio e execute o instalador novamente.");Install(vst,Release);}
                finally{mutex.ReleaseMutex();}
            }
            MessageBox.Show("Ark Melody 0.2.0 instalado.\n\nNo FL Studio, abra Options > Manage plugins, marque Verify plugins e clique em Find installed plugins. Nas atualizações, marque também Rescan previously verified plugins.\n\nO Ark Melody fica entre os instrumentos. Se você adicionou a pasta dist no teste manual, retire aquele caminho da busca para não listar duas cópias.","Ark Melody",MessageBoxButtons.OK,MessageBoxIcon.Information);
            return 0;
        }
        catch(Exception ex)
        {
            MessageBox.Show(ex.Message,"Instalação do Ark Melody não concluída",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            return 2;
        }
    }

    static bool HostOpen()
    {
        foreach(var name in new[]{"FL","FL64","FL64Portable","ilbridge","ilbridge64","PluginScanner","PluginManager","FL Studio"})
        {
            var processes=Process.GetProcessesByName(name);
            // Only the count is used, so handles are released at once.
            foreach(var p in processes)p.Dispose();
            if(processes.Length>0)return true;
        }
        return false;
    }

    static byte[] Payload(int i)
    {
        // Any index other than 0 selects the engine resource.
        using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(i==0?"payload.plugin":"payload.engine")) {
            if(stream==null)throw new InvalidOperationException("Este instalador está incompleto.");
            using(var output=new MemoryStream()){stream.CopyTo(output);return output.ToArray();}
        }
    }

    internal static void Install(string vst,string release)
    {
        var version=new Version(release);
        var target=Path.Combine(vst,"Ark Melody");
        var exists=Directory.Exists(target);
        if(exists)
        {
            if((File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0)throw new IOException("A pasta do Ark Melody é um atalho. Nada foi substituído.");
            // An entry is unknown if its name, compared case-insensitively, is not a payload or
            // marker name, or if it is a directory or reparse point.
            var unknown=Directory.GetFileSystemEntries(target).Any(p=>!Files.Concat(new[]{Marker}).Contains(Path.GetFileName(p),StringComparer.OrdinalIgnoreCase)||Directory.Exists(p)||(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0);
            if(unknown) throw new IOException("A pasta do Ark Melody tem arquivos que este instalador não gerencia. Nada foi substituído.");
            var marker=Path.Combine(target,Marker);
            if(!File.Exists(marker)) {
                // With no marker, every payload file must exist and match byte for byte, so only
                // an identical copy is adopted.
                if(!Files.Select((f,i)=>File.Exists(Path.Combine(target,f))&&File.ReadAllBytes(Path.Combine(target,f)).SequenceEqual(Payload(i))).All(x=>x))throw new IOException("Já existe uma cópia do Ark Melody que este instalador não reconhece. Nada foi substituído.");
            } else {
                var lines=File.ReadAllLines(marker);
                // For example, a second line of 0.1.0 parses and passes the next check against
                // 0.2.0. An equal version reinstalls.
                if(lines.Length!=2||lines[0]!=Product||!Version.TryParse(lines[1],out var installed))throw new IOException("A instalação existente não pôde ser identificada. Nada foi substituído.");
                if(installed>version) throw new InvalidOperationException("Já existe uma versão mais nova. Nada foi substituído.");
            }
        }
        Directory.CreateDirectory(vst);
        // Stage and backup sit beside VST2 so they share its volume, which Directory.Move needs.
        var parent=Directory.GetParent(Path.GetFullPath(vst)).FullName;
        var stage=Path.Combine(parent,".BRASATO-ArkMelody-stage-"+Guid.NewGuid().ToString("N"));
        var backup=Path.Combine(parent,".BRASATO-ArkMelody-backup-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        var moved=false;
        try
        {
            for(var i=0; i<Files.Length; i++)
            {
                var output=Path.Combine(stage,Files[i]); var data=Payload(i);
                File.WriteAllBytes(output,data);
                // Reading back catches a write that did not land as given.
                if(!File.ReadAllBytes(output).SequenceEqual(data))throw new IOException("Falha na verificação dos arquivos gravados.");
            }
            File.WriteAllLines(Path.Combine(stage,Marker),new[]{Product,release},new UTF8Encoding(false));
            // moved limits the rollback to runs where a backup exists.
            if(exists){Directory.Move(target,backup);moved=true;}
            try{Directory.Move(stage,target);}
            catch{ if(moved) { try{Directory.Move(backup,target);} catch(Exception rollback){throw new IOException("Não foi possível restaurar a pasta anterior. A cópia foi preservada em "+backup,rollback);} } throw; }
            // After a successful swap, stage no longer exists, so the finally Clean does nothing.
            Clean(backup);
        }
        finally{Clean(stage);}
    }

    static void Clean(string folder)
    {
        if(!Directory.Exists(folder))return;
        // Only managed names are deleted, and the non-recursive delete keeps a folder with other
        // content. Errors are swallowed so cleanup never fails the install.
        try{foreach(var f in Files.Concat(new[]{Marker})){var p=Path.Combine(folder,f);if(File.Exists(p))File.Delete(p);}Directory.Delete(folder,false);}
        catch(IOException){}catch(UnauthorizedAccessException){}
    }
}
