using System;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
    public static class ValidadorXml
    {
        //----------------------- Valida o documento pelo esquema ao lado do assembly; a excecao lista todos os erros
        public static void ValidaXML(string ns, string esquema, XmlDocument xml)
        {
            XmlSchemaSet esquemas = new XmlSchemaSet();
            esquemas.Add(ns, Rotinas.Caminho(esquema));
            xml.Schemas = esquemas;

            StringBuilder erros = new StringBuilder();
            xml.Validate((sender, e) => erros.AppendLine(e.Message));
            if (erros.Length > 0)
                throw new Exception("XML inválido pelo esquema " + esquema + ":\r\n" + erros);
        }
    }
}
