// Stand-in for the ConsultaSiscomex web service (ConsultaSiscomex.asmx) that UDWsEllas calls, for runs and tests
// on this machine. Started as: mono ConsultaSiscomex.exe <port> <data folder>; it listens on http://localhost:<port>/
// and answers the two SOAP 1.1 operations of the program's client, with the files of <data folder>/<chaveAssinatura>/:
// - BaixarDocumentoString(chaveAssinatura, arquivo): for each file whose name begins with arquivo,
//   "<the rest of its name>|EXT|<base64 of its bytes>", joined by "||";
//   "101" when the key's folder does not exist, "102" when it holds no such file.
// - EnviarArquivo(chaveAssinatura, arquivo, senha, log, cpf): opens the PFX (base64 in arquivo) with senha, an error
//   text when it can't; the CPF is the subject's CN after ':', else cpf; "109" when there is none; else the
//   certificate is stored as <cpf>.pfx, "<log>;<cpf>" is added to envios.log, and the answer is "0".
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace ConsultaSiscomex
{
    static class Program
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Ws   = "http://tempuri.org/";

        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("ConsultaSiscomex em http://localhost:" + args[0] + "/ com os dados de " + args[1]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    XElement call                 = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                    Func<string, string> campo    = nome => (string)call.Element(Ws + nome) ?? "";
                    string pasta                  = Path.Combine(args[1], campo("chaveAssinatura"));
                    string operacao               = call.Name.LocalName;
                    string retorno;

                    if (operacao == "BaixarDocumentoString")
                        retorno = BaixarDocumentoString(pasta, campo("arquivo"));
                    else if (operacao == "EnviarArquivo")
                        retorno = EnviarArquivo(pasta, campo("arquivo"), campo("senha"), campo("log"), campo("cpf"));
                    else
                        throw new ArgumentException("Operação desconhecida: " + operacao);

                    XElement resposta = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                        new XElement(Soap + "Body", new XElement(Ws + (operacao + "Response"), new XElement(Ws + (operacao + "Result"), retorno))));
                    byte[] bytes = Encoding.UTF8.GetBytes(resposta.ToString());
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception erro)
                {
                    Console.WriteLine(erro.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static string BaixarDocumentoString(string pasta, string arquivo)
        {
            if (!Directory.Exists(pasta))
                return "101";

            string[] arquivos = Directory.GetFiles(pasta, arquivo + "*");
            if (arquivos.Length == 0)
                return "102";

            return string.Join("||", arquivos.Select(f => Path.GetFileName(f).Substring(arquivo.Length) + "|EXT|" + Convert.ToBase64String(File.ReadAllBytes(f))));
        }

        static string EnviarArquivo(string pasta, string arquivo, string senha, string log, string cpf)
        {
            byte[] pfx = Convert.FromBase64String(arquivo);
            X509Certificate2 certificado;
            try
            {
                certificado = new X509Certificate2(pfx, senha);
            }
            catch (Exception erro)
            {
                return "Certificado inválido: " + erro.Message;
            }

            string cn = certificado.GetNameInfo(X509NameType.SimpleName, false);
            if (cn.Contains(":"))
                cpf = cn.Substring(cn.IndexOf(':') + 1);
            if (cpf == "")
                return "109";

            Directory.CreateDirectory(pasta);
            File.WriteAllBytes(Path.Combine(pasta, cpf + ".pfx"), pfx);
            File.AppendAllText(Path.Combine(pasta, "envios.log"), log + ";" + cpf + Environment.NewLine);
            return "0";
        }
    }
}
