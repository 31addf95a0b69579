/*
 * The download half of the cloud save sync: Baixar fetches the listed files of one save from the
 * account's cloud store into a numbered slot folder. It is the counterpart of Enviar and goes
 * through the same Nuvem request helpers, so the key and account token headers are sent.
 */
using System.IO;

namespace JiMEHistorias
{
    public static partial class SavesNuvem
    {
        /// <summary>
        /// Each file comes with GET from /s/guid/name into Dir(i), which is created if missing; a
        /// failed download throws to the sync, which logs it.
        /// </summary>
        static void Baixar(string guid, int i, string[] arquivos)
        {
            Directory.CreateDirectory(Dir(i));
            foreach (var a in arquivos)
                File.WriteAllBytes(Path.Combine(Dir(i), a), Nuvem.Baixar("/s/" + guid + "/" + a));
        }
    }
}
