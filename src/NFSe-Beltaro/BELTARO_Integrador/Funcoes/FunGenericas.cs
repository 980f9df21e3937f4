using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        //----------------------- Configuracao da empresa com o nome da chave ("" quando nao ha), lida de configurador.xml ao lado do assembly
        public static string BuscaComplementosConfigurador(string cnpj, string chave)
        {
            XmlDocument configurador = new XmlDocument();
            configurador.Load(nfsecomum.Rotinas.Caminho("configurador.xml"));
            XmlNode valor = configurador.SelectSingleNode("/configurador/empresa[@cnpj='" + cnpj + "']/" + chave);
            return valor == null ? "" : valor.InnerText;
        }

        //----------------------- true quando a empresa guarda o numero da NFS-e como a prefeitura o devolve
        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            return BuscaComplementosConfigurador(cnpj, "NumeroNotaPrefeitura").Equals("sim");
        }
    }
}
