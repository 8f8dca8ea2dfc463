/*
 * Loads a certificate from a PFX file and password, reporting load errors in a message box instead
 * of throwing. It also provides a TLS validation callback that accepts only error-free server
 * certificates.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace UDWsEllas
{
    public class clsCert
    {
        public X509Certificate2 x509Cert = null;

        public X509Certificate2 SelecionarCertificado(string strArqPFX, string strSenhaPFX)
        {

            try
            {
                // Keys go to the machine key store rather than the user's store.
                return new X509Certificate2(strArqPFX, strSenhaPFX, X509KeyStorageFlags.MachineKeySet);
            }
            catch (Exception erro)
            {
                MessageBox.Show(erro.Message + " " + erro.InnerException + "Arquivo " + strArqPFX, "Serviço de Automação Ellas", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Null tells the caller the load failed, for example because of a wrong password
                // or an unreadable file.
                return null;
            }
        }

        public bool RemoteCertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Any SSL policy error flag makes the result false.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
    }
}
