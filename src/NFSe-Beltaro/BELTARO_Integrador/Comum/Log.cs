using System;
using System.IO;

namespace nfsecomum
{
    public static class Log
    {
        private static readonly object trava = new object();

        //----------------------- Acrescenta a linha, com data e hora, ao log ao lado do assembly
        public static void WriteLine(string linha)
        {
            lock (trava)
            {
                File.AppendAllText(Rotinas.Caminho("integrador.log"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + linha + Environment.NewLine);
            }
        }
    }
}
