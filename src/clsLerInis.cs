/*
 * Reads and writes INI values through the Win32 profile functions. An empty file argument selects
 * ProductName.ini in the startup folder.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.Runtime.InteropServices;

namespace UDWsEllas
{
    class clsLerInis
    {
		#region "Funções Para WIN API LER ARQUIVOS .INI"
		
		[DllImport("kernel32")]
		private static extern long WritePrivateProfileString(string section, string key, string val, string filePath); 
		
		[DllImport("kernel32")]
		private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
		
		#endregion		

		#region "Funções para WIN API GRAVA NOS ARQUIVOS .INI"
		/// <summary>
		/// Grava já nomeando o arquivos
		/// </summary>
		public void GravarINI(string strSecao, string strCampo, string strValor, string strFile = "")
		{
			string strArqIni = "";
			if (strFile == "")
			{
				// An empty file argument makes the write go to the same default file that LerINI
				// reads.
				strArqIni = nomeArquivoINI();
			}
			else
			{
				strArqIni = strFile;
			}
			WritePrivateProfileString(strSecao, strCampo, strValor, strArqIni);
		}
		#endregion

		#region "Funções para WIN API LER NOS ARQUIVOS .INI"
		/// <summary>
		/// Le nos arquivos
		/// </summary>
		public string LerINI(string strSecao, string strCampo, string strDefault = "", string strFile = "")
		{
			string strArqIni = "";
			if (strFile == "")
			{
				strArqIni = nomeArquivoINI();
			}
			else
			{
				strArqIni = strFile;
			}
			// The buffer holds 500 characters including the terminator, so longer values come back
			// truncated.
			StringBuilder sbRetorno = new StringBuilder(500);
			if (strDefault == "")
			{
				// With no default, a missing key reads as "", which callers such as Form1_Load use
				// to mean "not set".
				GetPrivateProfileString(strSecao, strCampo, "", sbRetorno, 500, strArqIni);
			}
			else
			{
				GetPrivateProfileString(strSecao, strCampo, strDefault, sbRetorno, 500, strArqIni);
				// When the result equals the trimmed default, the key is assumed missing and the
				// default is written to the file. A stored value that happens to equal the default
				// is rewritten too.
				if (sbRetorno.ToString() == strDefault.Trim())
				{ //Foi retornado o valor default pois a chave não existe.
					//As linhas abaixo gravam a chave no inifile
					GravarINI(strSecao, strCampo, strDefault, strArqIni);
				}
			}
			return sbRetorno.ToString();
		}
		#endregion

		#region "FUNCOES GERAIS DE ARQUIVOS .INI"

		private string nomeArquivoINI()
		{
			return Application.StartupPath+"\\"+Application.ProductName+".ini";
		}
		#endregion
	}
}
