using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace NormeFen
{
    /// <summary>Confirmation d'identité par Windows, pour le compte de la session en cours.</summary>
    public static class WindowsAuth
    {
        private const int ERROR_LOGON_FAILURE = 1326;

        /// <summary>
        /// Vrai si Windows confirme l'identité ; faux avec error null si l'utilisateur annule.
        /// </summary>
        public static bool Verify(IntPtr owner, string reason, out string error)
        {
            error = null;
            Native.CREDUI_INFO info = new Native.CREDUI_INFO
            {
                cbSize = Marshal.SizeOf(typeof(Native.CREDUI_INFO)),
                hwndParent = owner,
                pszMessageText = reason,
                pszCaptionText = "Oblivio"
            };
            uint package = 0, size;
            bool save = false;
            IntPtr buffer;
            int rc = Native.CredUIPromptForWindowsCredentials(ref info, 0, ref package, IntPtr.Zero, 0,
                out buffer, out size, ref save, Native.CREDUIWIN_ENUMERATE_CURRENT_USER);
            if (rc == Native.ERROR_CANCELLED) return false;
            if (rc != 0) { error = "La vérification Windows n'a pas pu s'ouvrir : " + Native.Describe(new Win32Exception(rc)); return false; }

            StringBuilder user = new StringBuilder(514), domain = new StringBuilder(338), password = new StringBuilder(257);
            try
            {
                int userSize = user.Capacity, domainSize = domain.Capacity, passwordSize = password.Capacity;
                // Le mot de passe peut arriver sous forme protégée : ce drapeau le déchiffre pour LogonUser.
                if (!Native.CredUnPackAuthenticationBuffer(Native.CRED_PACK_PROTECTED_CREDENTIALS, buffer, size, user, ref userSize, domain, ref domainSize, password, ref passwordSize))
                {
                    error = "Identifiants illisibles : " + Native.Describe(new Win32Exception());
                    return false;
                }
                string name = user.ToString(), dom = domain.ToString();
                int slash = name.IndexOf('\\');
                if (dom.Length == 0 && slash >= 0) { dom = name.Substring(0, slash); name = name.Substring(slash + 1); }
                IntPtr token;
                if (!Native.LogonUser(name, dom.Length == 0 ? null : dom, password.ToString(),
                    Native.LOGON32_LOGON_INTERACTIVE, Native.LOGON32_PROVIDER_DEFAULT, out token))
                {
                    int code = Marshal.GetLastWin32Error();
                    error = code == ERROR_LOGON_FAILURE ? "Mot de passe incorrect."
                        : "Windows a refusé la vérification : " + Native.Describe(new Win32Exception(code));
                    return false;
                }
                try
                {
                    // Le compte confirmé doit être celui de la session, pas un autre compte de ce poste.
                    using (WindowsIdentity who = new WindowsIdentity(token))
                    using (WindowsIdentity me = WindowsIdentity.GetCurrent())
                    {
                        if (who.User != me.User) { error = "Ce compte n'est pas celui de la session Windows en cours."; return false; }
                    }
                    return true;
                }
                finally { Native.CloseHandle(token); }
            }
            finally
            {
                // Le mot de passe ne reste ni dans le tampon de Windows ni dans la mémoire gérée.
                for (int i = 0; i < size; i++) Marshal.WriteByte(buffer, i, 0);
                Native.CoTaskMemFree(buffer);
                password.Clear();
            }
        }
    }
}
