// Exemplo: faz a parte do integrador Beltaro. Cria o plug-in de Pindamonhangaba como nfsecomum.IPluginSolucao,
// le o pedido do integrador de um arquivo, chama a operacao e mostra a resposta.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsetipos;

namespace exemplo
{
    public static class Programa
    {
        /// <summary>
        /// Exit codes are 0 for success, including the Versao query, 1 for any exception, and 2 for
        /// a usage error.
        /// </summary>
        public static int Main(string[] args)
        {
            nfsecomum.IPluginSolucao plugin = new plugins.plugin_embras_pindamonhangaba();
            string resposta = "";
            try
            {
                // Versao only counts when it is the single argument; Versao followed by other
                // arguments falls through to the count check.
                if (args.Length == 1 && args[0] == "Versao")
                {
                    string producao = "", homologacao = "";
                    plugin.Versao(ref resposta);
                    plugin.RetornaURLs(ref producao, ref homologacao);
                    Console.WriteLine("Versao: " + resposta + "\nProducao: " + producao + "\nHomologacao: " + homologacao);
                    return 0;
                }
                // Three arguments mean operation, file and URL; five add a pfx path and its
                // password. Any other count, such as four, prints usage and returns 2.
                if (args.Length != 3 && args.Length != 5)
                    return Uso();

                // The certificate is loaded before the operation is checked, so an unknown
                // operation with a bad pfx path exits with 1 rather than 2. With three arguments,
                // null is passed on as the certificate.
                X509Certificate2 certificado = args.Length == 5 ? new X509Certificate2(args[3], args[4]) : null;
                // args[1] is deserialized into the Beltaro envio type for the operation, and
                // args[2] is passed on unchanged as the service URL.
                switch (args[0])
                {
                    case "EnviarLoteRps":
                        plugin.BeltaroEnviarLoteRps(LeEnvio<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], certificado, ref resposta);
                        break;
                    case "EnviarLoteRpsSincrono":
                        // Unlike the other operations, this call passes the fixed values 1 and 0
                        // before the response argument.
                        plugin.BeltaroEnviarLoteRpsSincrono(LeEnvio<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], certificado, 1, 0, ref resposta);
                        break;
                    case "ConsultarLoteRps":
                        plugin.BeltaroConsultarLoteRps(LeEnvio<BeltaroConsultarLoteRpsEnvio>(args[1]), args[2], certificado, ref resposta);
                        break;
                    case "ConsultarNfseRps":
                        plugin.BeltaroConsultarNfseRps(LeEnvio<BeltaroConsultarNfseRpsEnvio>(args[1]), args[2], certificado, ref resposta);
                        break;
                    case "ConsultarNfse":
                        plugin.BeltaroConsultarNfse(LeEnvio<BeltaroConsultarNfseEnvio>(args[1]), args[2], certificado, ref resposta);
                        break;
                    case "CancelarNfse":
                        plugin.BeltaroCancelarNfse(LeEnvio<BeltaroCancelarNfseEnvio>(args[1]), args[2], certificado, ref resposta);
                        break;
                    default:
                        return Uso();
                }
                Console.WriteLine(resposta);
                return 0;
            }
            catch (Exception ex)
            {
                // Only one level of InnerException is printed. That level matters here, because
                // XmlSerializer wraps parse errors in an InvalidOperationException whose inner
                // exception holds the detail.
                Console.Error.WriteLine("ERRO: " + ex.Message + (ex.InnerException != null ? " " + ex.InnerException.Message : ""));
                return 1;
            }
        }

        //----------------------- Pedido do integrador lido do arquivo
        public static T LeEnvio<T>(string arquivo)
        {
            // The file's root element must match T's XmlRoot, meaning its class name in the ABRASF
            // namespace; otherwise Deserialize throws InvalidOperationException. The reader is
            // disposed even when that happens.
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        private static int Uso()
        {
            // The usage text goes to stderr, so stdout carries only replies.
            Console.Error.WriteLine("Uso: mono Exemplo.exe Versao\n     mono Exemplo.exe OPERACAO arquivo.xml url [certificado.pfx senha]\n"
                + "OPERACAO: EnviarLoteRps, EnviarLoteRpsSincrono, ConsultarLoteRps, ConsultarNfseRps, ConsultarNfse ou CancelarNfse");
            return 2;
        }
    }
}
