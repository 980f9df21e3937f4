using System;
using System.IO;

namespace nfsecomum
{
    public static class Rotinas
    {
        //----------------------- Caminho de um arquivo que acompanha o assembly (log, esquemas, configuracoes), mesmo quando o assembly roda de uma copia
        public static string Caminho(string arquivo)
        {
            return Path.Combine(Path.GetDirectoryName(new Uri(typeof(Rotinas).Assembly.CodeBase).LocalPath), arquivo);
        }

        //----------------------- Resposta ABRASF de uma operacao que o integrador nao implementa
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<" + operacao + "Resposta xmlns=\"" + nfsetipos.Abrasf.NAMESPACE + "\">\n<ListaMensagemRetorno>\n<MensagemRetorno>\n<Codigo>E999</Codigo>\n<Mensagem>Operação " + operacao
                + " não implementada no integrador.</Mensagem>\n<Correcao>Utilize outra operação do integrador para esta prefeitura.</Correcao>\n</MensagemRetorno>\n</ListaMensagemRetorno>\n</" + operacao + "Resposta>";
        }
    }
}
