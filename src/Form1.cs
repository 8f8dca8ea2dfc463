/*
 * Runs as an invisible form (zero opacity) that does all its work in the Load handler and then
 * exits. It reads the proxy setup from an INI file and then picks a mode from the command line.
 * Mode 1 downloads one or more documents from the web service into per-document folders. Mode 2
 * asks for a certificate file and its password, then uploads the certificate with a log value.
 * WndProc watches for the password prompt window and masks its input. The proxy fields set in
 * Form1_Load are read later by Download and Upload.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Linq;

using System.Security.Cryptography.X509Certificates;
using Microsoft.VisualBasic;
using System.Runtime.InteropServices;

namespace UDWsEllas
{
    public partial class Form1 : System.Windows.Forms.Form
    {

        #region "Funcoes Senha"

        /// <summary>
        /// Finds a top-level window by exact title; WndProc uses it to spot the password prompt.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern Int32 FindWindow(String lpClassName, String lpWindowName);

        /// <summary>
        /// Called with GW_CHILD in setPassword to get the first child window of the prompt.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern Int32 GetWindow(Int32 hwnd, Int32 wCmd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern Int32 SendMessage(Int32 hwnd, Int32 wMsg, Int32 wParam, Int32 lParam);

        /// <summary>
        /// Exact title of the password InputBox. WndProc matches windows against this string, so
        /// the CPF prompt is not matched because its title adds " - CPF".
        /// </summary>
        private string inputTitle                            = "Serviço de Automação Ellas";
        private int asteriskKeyCode                          = 42;
        private string returnedPW;
        private int EM_SETPASSWORDCHAR                       = 0x00CC;
        private int WM_CREATE                                = 0x0001;
        private int GW_CHILD                                 = 5;
        /// <summary>
        /// Holds the prompt's handle only between WndProc finding it and setPassword using it; it
        /// is reset to 0 after each use.
        /// </summary>
        private int windowHandle;

        #endregion

        /// <summary>
        /// Built in Form1_Load and assigned to the service client only when bProxy is true.
        /// </summary>
        private System.Net.WebProxy myProxy = new System.Net.WebProxy();
        private bool bProxy = false;

        private clsLerInis clsLerIni = new clsLerInis();

        public Form1()
        {
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {

            // GetCommandLineArgs puts the executable at index 0, so index 1 is the mode, 2 the key
            // and 3 the folder or log. Mode 1 also needs index 4, e.g. "app.exe 1 KEY C:\out
            // DOC1,DOC2" has length 5.
            if (Environment.GetCommandLineArgs().Length < 4 || (Environment.GetCommandLineArgs().GetValue(1).ToString() == "1" && Environment.GetCommandLineArgs().Length < 5))
            {
                System.Windows.Forms.MessageBox.Show("Parametros incorretos.", "Serviço de Automação Ellas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            else
            {

                //PROXY
                string strArqIni  = Application.StartupPath + "\\transfsisco.ini";
                
                // A non-empty PROXY key in transfsisco.ini next to the executable takes priority
                // over the system proxy.
                if (clsLerIni.LerINI("TRANSFSISCO", "PROXY", "", strArqIni) != "")
                {
                    bProxy = true;

                    string str_proxy = clsLerIni.LerINI("TRANSFSISCO", "PROXY", "", strArqIni);
                    string str_user_proxy = clsLerIni.LerINI("TRANSFSISCO", "PROXY_USER", "", strArqIni);
                    string str_pass_proxy = clsLerIni.LerINI("TRANSFSISCO", "PROXY_PASS", "", strArqIni);

                    // The INI value must be a full URI, or the Uri constructor throws.
                    myProxy.Address = new Uri(str_proxy);

                    if (str_user_proxy != "")
                    {
                        myProxy.Credentials = new System.Net.NetworkCredential(str_user_proxy, str_pass_proxy);
                    }
                    else
                    {
                        // With no PROXY_USER, the proxy gets the logged-on user's credentials
                        // instead of an explicit user and password.
                        myProxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    }
                }
                else
                {
                    // Without an INI proxy, the system default proxy is used only when its
                    // BypassProxyOnLocal flag is set. Otherwise bProxy stays false and the client
                    // keeps its own proxy setting.
                    if (System.Net.WebProxy.GetDefaultProxy().BypassProxyOnLocal == true)
                    {
                        bProxy = true;
                        myProxy = System.Net.WebProxy.GetDefaultProxy();
                        myProxy.UseDefaultCredentials = true;
                    }

                }

                string strModo       = Environment.GetCommandLineArgs().GetValue(1).ToString();
                string strChaveAssinatura = Environment.GetCommandLineArgs().GetValue(2).ToString();
                
                // Modes other than 1 and 2 match no case and fall through to Application.Exit.
                switch (int.Parse(strModo))
                {
                    case 1:
                        string strLocal = Environment.GetCommandLineArgs().GetValue(3).ToString() ;
                        string strLocalCompleto = "";
                        
                        string strArquivo = Environment.GetCommandLineArgs().GetValue(4).ToString() ;

                        // Guarantees a trailing backslash so that folder and document names
                        // concatenate into a valid path.
                        if (!strLocal.EndsWith(@"\"))
                        {
                            strLocal += @"\";
                        }

                        // A comma after position 0 selects batch mode. A name that starts with a
                        // comma (IndexOf 0) or has no comma is treated as a single document.
                        if (strArquivo.IndexOf(",") > 0)
                        {

                            string[] arrArquivo = strArquivo.Split(',');
                            foreach (string strArquivoDownDir in arrArquivo)
                            {
                                
                                // Each document gets its own subfolder named after it, e.g.
                                // "C:\out\" plus "DOC1" gives "C:\out\DOC1\".
                                strLocalCompleto = strLocal + strArquivoDownDir + @"\";
                                
                                if (!System.IO.Directory.Exists(strLocalCompleto))
                                {
                                    System.IO.Directory.CreateDirectory(strLocalCompleto);
                                    // Waits, pumping messages, until the new folder is visible
                                    // before writing into it.
                                    while (!System.IO.Directory.Exists(strLocalCompleto))
                                    {
                                        System.Windows.Forms.Application.DoEvents();
                                    }
                                }


                                // In batch mode, a numeric error reply does not end the process,
                                // so the remaining documents are still tried.
                                Download(strChaveAssinatura, strLocalCompleto, strArquivoDownDir, true);
                            }
                        }
                        else
                        {
                            
                            strLocalCompleto = strLocal + strArquivo + @"\";
                            
                            if (!System.IO.Directory.Exists(strLocalCompleto))
                            {
                                System.IO.Directory.CreateDirectory(strLocalCompleto);
                                while (!System.IO.Directory.Exists(strLocalCompleto))
                                {
                                    System.Windows.Forms.Application.DoEvents();
                                }
                            }

                            // Single mode passes false, so a numeric reply exits the process with
                            // that number as its exit code.
                            Download(strChaveAssinatura, strLocalCompleto, strArquivo, false);
                        }

                        break;

                    case 2:

                            string strLog = Environment.GetCommandLineArgs().GetValue(3).ToString();
                            Upload(strChaveAssinatura, strLog);

                        break;
                }
            }

            // Reached after either mode finishes, or after the argument error, so the process
            // never shows a usable form.
            Application.Exit();
        }

        /// <summary>
        /// Fetches one document through the service and writes each part it returns under local,
        /// named arquivo plus the part's suffix. A short reply is treated as a status code. Any
        /// exception is shown in a message box and not rethrown.
        /// </summary>
        private void Download(string chaveAssinatura, string local, string arquivo, bool bModoLote)
        {
            // Turns off the 100-continue handshake for requests made after this point; it is set
            // before the client is created.
            System.Net.ServicePointManager.Expect100Continue = false;    

            wsEllas.ConsultaSiscomex wsEllasConsultaSiscomex = new wsEllas.ConsultaSiscomex();

            try
            {

                //PROXY
                if(bProxy == true)
                    wsEllasConsultaSiscomex.Proxy     = myProxy;

                // The reply is either a list of file parts or a short status string.
                string strRetorno                 = wsEllasConsultaSiscomex.BaixarDocumentoString(chaveAssinatura, arquivo);

                // Replies longer than 3 characters are file data; 3 or fewer are status codes such
                // as "0".
                if (strRetorno.Length > 3)
                {
                
                    string[] vTipoArquivoParte        = { "||" };
                    string[] vTipoArquivoSubParte     = { "|EXT|" };
                    // Parts are separated by "||", and empty entries are dropped.
                    string[] arrTipoArquivo           = strRetorno.Split(vTipoArquivoParte, StringSplitOptions.RemoveEmptyEntries);
                    
                    foreach (string strTipoArquivo in arrTipoArquivo)
	                {
	                 
                        byte[] buffer                 = null;
                                            
                        // Each part has the form suffix "|EXT|" base64, e.g. ".xml|EXT|QUJD" gives
                        // suffix ".xml" and data "QUJD".
                        string[] arrConte             = strTipoArquivo.Split(vTipoArquivoSubParte, StringSplitOptions.RemoveEmptyEntries);

                        // For example, local "C:\out\DOC1\", arquivo "DOC1" and suffix ".xml" give
                        // "C:\out\DOC1\DOC1.xml".
                        string strArquivo             = local + arquivo + arrConte[0];

                        string strPastaBase           = Path.GetFullPath(local);
                        // Skips any part whose resolved path falls outside local, so a suffix
                        // containing "..\" cannot write elsewhere.
                        if (!Path.GetFullPath(strArquivo).StartsWith(strPastaBase, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                    
                        buffer                        = Convert.FromBase64String(arrConte[1]);

                        using (FileStream outStream   = new FileStream(strArquivo, FileMode.Create))
                            outStream.Write(buffer, 0, buffer.Length);
                    
                        // Pumps messages until the written file is visible on disk before the next
                        // part is handled.
                        while (File.Exists(strArquivo) == false)
                        {
                            System.Windows.Forms.Application.DoEvents();
                        }
	                }
                }
                else
                {
                    int intRetorno = 0;

                    // A numeric status ends the whole process with that code, but only in single
                    // mode. In batch mode it is ignored silently.
                    if (int.TryParse(strRetorno, out intRetorno)) 
                    {
                        if(bModoLote == false)
                            System.Environment.Exit(intRetorno);
                    }
                    else
                    { 
                        System.Windows.Forms.MessageBox.Show("Erro "+strRetorno+" ao baixar o arquivo.", "Serviço de Automação Ellas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                
                }
              
            }
            catch (Exception erroCatch)
            {
                string strM      = "Erro ao fazer o download do arquivo: " + arquivo + " na pasta: " + local;
                strM             = strM + System.Environment.NewLine + System.Environment.NewLine + erroCatch.Message;
                System.Windows.Forms.MessageBox.Show(strM, "Serviço de Automação Ellas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            
    
        }

        /// <summary>
        /// Loops until a certificate that loads and is not expired has been sent once. Cancelling
        /// the dialog or choosing a missing file leaves the loop without sending.
        /// </summary>
        private void Upload(string chaveAssinatura, string log)
        {

            clsCert x509 = new clsCert();

            bool blnCertificadoValido    = false;

            // Failed loads and expired certificates leave the flag false, so the file dialog is
            // shown again.
            while (blnCertificadoValido == false) // Enquanto Nao tiver um certificado válido no keystore...
            {

                openFileDialog1.Filter   = "Certificado Digital|*.pfx;*.p12|Todos Arquivos (*.*)|*.*";
                openFileDialog1.Title    = @"Selecione um certificado digital válido.";

                if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {

                    string nomeArquivoPFX        = openFileDialog1.FileName;

                    if (File.Exists(nomeArquivoPFX) == true)
                    {

                        // While this prompt is open, WndProc finds it by inputTitle and masks its
                        // text box.
                        string strSenha = Microsoft.VisualBasic.Interaction.InputBox("Informe a senha do Certificado Digital.", inputTitle, "", -1, -1);

                        //return X509Cert
                        x509.x509Cert = x509.SelecionarCertificado(nomeArquivoPFX, strSenha);

                        // SelecionarCertificado has already shown its own error when it returns
                        // null; the loop then asks for a file again.
                        if (x509.x509Cert != null) //Se retornou um X509Cert valido...
                        {
                            //Se a data do vencimento do certificado esta vencida...
                            if (x509.x509Cert.NotAfter < DateTime.Now)
                            {
                                // Expired certificates are reported and the loop repeats with a
                                // new file choice.
                                string erroCert = "Certificado digital expirado em ";
                                erroCert        = erroCert + x509.x509Cert.NotAfter.ToString();
                                erroCert        = erroCert + System.Environment.NewLine;
                                erroCert        = erroCert + System.Environment.NewLine;
                                erroCert        = erroCert + "Informe um Certificado digital válido.";
                                System.Windows.Forms.MessageBox.Show(erroCert, "Serviço de Automação Ellas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);

                            }
                            else //Ok... Certificado válido....
                            {

                                string strCPF               = "";
                                // Splits the subject distinguished name on commas to find its CN
                                // element.
                                string[] arrSubjectName     = x509.x509Cert.SubjectName.Name.Split(',');

                                foreach (string strSubjectName in arrSubjectName)
                                {

                                    // Only the first CN element is examined; the loop stops there
                                    // either way.
                                    if (strSubjectName.Trim().ToUpper().StartsWith("CN="))
                                    {
                                        // A CN with no ':' carries no document number, so the user
                                        // is asked for the CPF. For example, "CN=NAME:000" has two
                                        // ':' parts and is sent without asking, while "CN=NAME"
                                        // triggers the prompt.
                                        if (strSubjectName.Replace("CN=", "").Split(':').Count() == 1)
                                        { 
                                         strCPF = Microsoft.VisualBasic.Interaction.InputBox("Informe o CPF do titular do Certificado Digital.", inputTitle + " - CPF", "", -1, -1);
                                         // Strips '-' and '.' so that only the digits and any
                                         // other typed characters are sent.
                                         strCPF = strCPF.Replace("-", "").Replace(".", "");
                                        }
                                        break;
                                    }
                                    
                                }

                          
                                // Reads the whole certificate file so it can be sent as base64
                                // along with the password.
                                FileStream fsCert           = System.IO.File.Open(nomeArquivoPFX, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                                Byte[] bits                 = new Byte[fsCert.Length];
                                fsCert.Read(bits, 0, (int)fsCert.Length);
                                fsCert.Close();

                                string Base64FromByte       = Convert.ToBase64String(bits);

                                System.Net.ServicePointManager.Expect100Continue = false;
                                wsEllas.ConsultaSiscomex wsEllasConsultaSiscomex = new wsEllas.ConsultaSiscomex();
                   
                                try
                                {

                                    //PROXY
                                    if (bProxy == true)
                                        wsEllasConsultaSiscomex.Proxy = myProxy;

                                    // Sends the key, the certificate, its password, the log value
                                    // from the command line and the CPF, which stays empty when
                                    // the CN already held the number.
                                    string retorno            = wsEllasConsultaSiscomex.EnviarArquivo(chaveAssinatura, Base64FromByte, strSenha, log, strCPF);

                                    int intRetorno            = 0;

                                    // Numeric replies are status codes; any other text is shown to
                                    // the user as an error.
                                    if (int.TryParse(retorno, out intRetorno))
                                    {
                                        // Code 109 means the CN line had no document number. It is
                                        // reported and the method ends without exiting the
                                        // process.
                                        if (retorno == "109")
                                        {
                                            System.Windows.Forms.MessageBox.Show("ERRO: 109 - FALTA DO DOCUMENTO NA LINHA CN DO CERTIFICADO DIGITAL.", "Serviço de Automação Ellas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                        }
                                        else
                                        {
                                            System.Windows.Forms.MessageBox.Show("Arquivo enviado com sucesso.", "Serviço de Automação Ellas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                                            // Any other numeric reply counts as success and
                                            // becomes the process exit code.
                                            System.Environment.Exit(intRetorno);
                                        }
                                    }
                                    else
                                    {
                                        System.Windows.Forms.MessageBox.Show(retorno, "Serviço de Automação Ellas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                    }
    

                                }
                                catch (Exception erroCatch)
                                {
                                    System.Windows.Forms.MessageBox.Show(erroCatch.Message, "Serviço de Automação Ellas", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                }

                                // Set after any send attempt, whether it failed or not, so a
                                // certificate is sent at most once.
                                blnCertificadoValido = true;
                               
                            }
                        }

                    }
                    else
                    {
                        // A chosen file that no longer exists ends the upload without retrying.
                        break;
                    }
                }
                else
                {
                    // Cancelling the file dialog ends the upload.
                    break;
                }
            }
        }

        /// <summary>
        /// Sends EM_SETPASSWORDCHAR with the asterisk code to the first child of windowHandle, so
        /// typed text is shown masked.
        /// </summary>
        public void setPassword()
        {
            int childHwnd = GetWindow(windowHandle, GW_CHILD);
            SendMessage(childHwnd, EM_SETPASSWORDCHAR, asteriskKeyCode, 0);
        }

        /// <summary>
        /// Passes each message on first, then checks whether a window titled inputTitle now exists.
        /// The InputBox runs a modal loop, so this form keeps receiving messages while the prompt
        /// is open.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            base.WndProc(ref m);
            windowHandle = FindWindow(null, inputTitle);
            // FindWindow returns 0 when no window with that title exists, and then nothing is
            // sent.
            if (windowHandle > 0)
            {
                setPassword();
                // Clears the handle so that a later prompt is found again from scratch.
                windowHandle = 0;
            }
        }
    }
}
