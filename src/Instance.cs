using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace NormeFen
{
    using System.Threading;

    /// <summary>Une seule instance et canal local. Le mutex et le tube portent le SID de l'utilisateur.</summary>
    public static class Instance
    {
        public static string MutexName { get { return "Local\\Oblivio." + Sid; } }
        private static string PipeName { get { return "Oblivio." + Sid; } }
        /// <summary>
        /// This is only exposed as a name; Send and Serve here never use it.
        /// </summary>
        public static string LegacyPipeName { get { return "DALMEVIK.Purge." + Sid; } }
        /// <summary>
        /// The SID is read on every access; the mutex and pipe names depend on it, which keeps
        /// users apart.
        /// </summary>
        private static string Sid { get { return WindowsIdentity.GetCurrent().User.Value; } }

        private const int MaxMessage = 8192;

        /// <summary>Ce que l'autre instance a observé (canal étranger) : à signaler, pas à taire.</summary>
        public static string LastRefusal;

        public static bool Send(string cmd, string arg)
        {
            LastRefusal = null;
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Connect throws TimeoutException after 3 seconds when no server listens; the
                    // catch turns that into false.
                    client.Connect(3000);
                    // Vérifier le serveur du tube AVANT d'y écrire quoi que ce soit : le nom du tube ne prouve pas
                    // l'instance, il peut être pris par un autre processus du même compte.
                    string owner = Caller.PipeServerImage(client.SafePipeHandle);
                    // Nothing, not even the command, is written until the server's image is
                    // confirmed as this app.
                    if (!Caller.IsThisApp(owner))
                    {
                        LastRefusal = "Le canal local de Oblivio est occupé par un autre programme ("
                            + Caller.Describe(owner) + ").\n\nRien ne lui a été transmis : ni la commande, "
                            + "ni le chemin du document. Fermez ce programme (ou redémarrez la session) "
                            + "puis relancez Oblivio.";
                        return false;
                    }
                    byte[] data = Encoding.UTF8.GetBytes(cmd + "\n" + arg);
                    // The size is checked in bytes after encoding; a message over 8192 bytes is
                    // never sent and the receiver would discard it.
                    if (data.Length > MaxMessage) return false;
                    client.Write(data, 0, data.Length);
                    client.Flush();
                    return true;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>Thread d'écoute qui appelle <paramref name="handler"/> avec la commande, son argument
        /// et l'image de l'émetteur ; messages limités à MaxMessage octets, tube réservé à l'utilisateur courant.</summary>
        public static void Serve(Action<string, string, string> handler)
        {
            Thread t = new Thread(() =>
            {
                SecurityIdentifier user = WindowsIdentity.GetCurrent().User;
                while (true)
                {
                    try
                    {
                        // Seul l'utilisateur courant peut se connecter au tube.
                        PipeSecurity access = new PipeSecurity();
                        access.AddAccessRule(new PipeAccessRule(user,
                            PipeAccessRights.ReadData | PipeAccessRights.WriteData
                            | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
                            | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
                            | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions,
                            System.Security.AccessControl.AccessControlType.Allow));
                        using (NamedPipeServerStream server = new NamedPipeServerStream(
                            PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None,
                            MaxMessage, MaxMessage, access))
                        {
                            server.WaitForConnection();
                            // The one extra byte lets an oversize message be detected: reading
                            // 8193 bytes means the message was too long, and it is dropped.
                            byte[] buf = new byte[MaxMessage + 1];
                            int got = 0, n;
                            while (got < buf.Length && (n = server.Read(buf, got, buf.Length - got)) > 0) got += n;
                            if (got > MaxMessage) continue;
                            string msg = Encoding.UTF8.GetString(buf, 0, got);
                            int sep = msg.IndexOf('\n');
                            // Messages without a newline are ignored; the argument may itself
                            // contain further newlines.
                            if (sep < 0) continue;
                            string cmd = msg.Substring(0, sep);
                            string sender = Caller.PipeClientImage(server.SafePipeHandle);
                            // Unknown commands are dropped silently; the sender image is passed on
                            // so the handler can decide.
                            if (cmd == "SHOW" || cmd == "OPEN" || cmd == "RUN" || cmd == "QUIT")
                                handler(cmd, msg.Substring(sep + 1), sender);
                        }
                    }
                    catch (Exception) { Thread.Sleep(500); }
                }
            });
            // As a background thread, the listener never keeps the process alive after shutdown.
            t.IsBackground = true; t.Name = "ipc";
            t.Start();
        }
    }
}
