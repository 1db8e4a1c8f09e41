/*
 * Holds vault key material. KeyStore is the serialized record with ordered DataContract members,
 * while VaultKeys carries the RSA public key and, only while unlocked, the private key and the
 * legacy master bytes. AdoptPrivate copies material from another instance, Lock and Dispose clear
 * it, and OpenPrivate throws VaultLockedException while locked.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace NormeFen
{
   [DataContract]
   public sealed class KeyStore
   {
      [DataMember(Order = 1)] public int Version;
      [DataMember(Order = 2)] public string PublicXml;
      [DataMember(Order = 3)] public string PrivateWrapped;
      [DataMember(Order = 4)] public string MasterWrapped;
      [DataMember(Order = 5)] public string CodeSalt;
      [DataMember(Order = 6)] public int Iterations;
      [DataMember(Order = 7)] public string Verifier;
   }

   public sealed class VaultKeys : IDisposable
   {
      public string PublicXml { get; private set; }
      /// <summary>Clé privée RSA (XML). Null tant que le coffre est verrouillé.</summary>
      public string PrivateXml { get; private set; }
      public byte[] LegacyMaster { get; private set; }

      /// <summary>
      /// Either secret alone counts as unlocked.
      /// </summary>
      public bool IsUnlocked { get { return PrivateXml != null || LegacyMaster != null; } }

      public VaultKeys(string publicXml, string privateXml, byte[] legacyMaster)
      {
         PublicXml = publicXml;
         PrivateXml = privateXml;
         LegacyMaster = legacyMaster;
      }

      public void AdoptPrivate(VaultKeys source)
      {
         if (source == null) return;
         // An existing public key is kept and only filled in when missing.
         if (PublicXml == null) PublicXml = source.PublicXml;
         PrivateXml = source.PrivateXml;
         // Its own copy: disposing the source zeroes the source's array.
         LegacyMaster = source.LegacyMaster != null ? (byte[])source.LegacyMaster.Clone() : null;
      }

      public void Lock()
      {
         PrivateXml = null;
         // The master bytes are zeroed before the reference is dropped; the private XML string can
         // only be released, not wiped.
         if (LegacyMaster != null) { Array.Clear(LegacyMaster, 0, LegacyMaster.Length); LegacyMaster = null; }
      }

      public RSA OpenPrivate()
      {
         // Locked keys fail loudly instead of returning an RSA object without a private part.
         if (PrivateXml == null) throw new VaultLockedException();
         var rsa = new RSACng();
         rsa.FromXmlString(PrivateXml);
         return rsa;
      }

      public RSA OpenPublic()
      {
         var rsa = new RSACng();
         rsa.FromXmlString(PublicXml);
         return rsa;
      }

      public void Dispose()
      {
         Lock();
      }
   }

   public sealed class VaultLockedException : Exception
   {
      public VaultLockedException()
         : base("Le coffre est verrouillé : Windows doit confirmer votre identité.") { }
   }
}
