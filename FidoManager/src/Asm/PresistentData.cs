/*
 * Stores the current user's registrations (appID, key handle, keyID, timestamp) as a JSON array in
 * a file named after the SHA-256 of the user's SID, under the program data directory. Every public
 * operation starts with Load, which replaces the in-memory list with the file's contents. Changes
 * are written by Save, which then clears the list, so the list only holds data between those
 * calls. Read or write errors other than a missing file are rethrown to the caller.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Diagnostics;
using Microsoft.Win32;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using log4net;
using System.Collections.Generic;
using System.Linq;
using BCAXInterface;
using FidoManager.Uaf.Asm;

namespace FidoManager.Asm
{
    public class PresistentData
	{
		private static readonly ILog m_Log = LogManager.GetLogger(typeof(PresistentData));

		/// <summary>
		/// Empty after each Save and refilled by each Load, so direct readers see whatever the last
		/// operation left.
		/// </summary>
		public List<RegistrationData> RegistrationList { get; set; }

        public PresistentData()
        {
            RegistrationList = new List<RegistrationData>();
        }

		public void Add(string appId, byte[] keyHandle, string keyId)
		{
			var reg = new RegistrationData
			{
				CallerId = null,
				AppId = appId,
				KeyHandle = keyHandle,
				KeyId = keyId,
				Timestamp = DateTime.UtcNow.Ticks
			};

			// Loading first keeps the registrations already on disk, so the save appends to the
			// file instead of replacing it with this one entry.
			Load();
			RegistrationList.Add(reg);
			Save();
		}

        public void Remove(DeregisterIn deregisterIn)
		{
			bool remove = false;
			Load();
			// Iterates over a copy so entries can be removed from the live list. Every entry
			// matching both keyID and appID is removed, and the file is rewritten only if at least
			// one matched.
			foreach (var reg in RegistrationList.ToList())
			{
				if (reg.KeyId == deregisterIn.keyID && reg.AppId == deregisterIn.appID)
				{
					RegistrationList.Remove(reg);
					remove = true;
				}
			}

			if (remove)
			{
				Save();
			}
		}

        public List<RegistrationData> GetKeyHandles(AuthenticateIn authIn)
		{
			Load();

			// Requires the appID to match and the keyID to be in authIn.keyIDs; for example,
			// keyIDs [a, b] against stored entries a and c for that app return only a.
			return RegistrationList.Where(d =>
                d.AppId == authIn.appID &&
                authIn.keyIDs.Any(kId => kId == d.KeyId))
                .ToList();
		}

        public bool HasKeyId(string keyId)
        {
            Load();

            return RegistrationList.Any(d => keyId == d.KeyId);
        }

        public void UpdateKeyHandle(AuthenticateIn authIn, byte[] newKeyHandle)
		{
			Load();
			// Only the first match gets the new handle, even when several registrations for the
			// app match authIn.keyIDs.
			var data = RegistrationList.FirstOrDefault(d =>
			   d.AppId == authIn.appID &&
			   authIn.keyIDs.Any(kId => kId == d.KeyId));

			data.KeyHandle = newKeyHandle;

			Save();
		}

		// CreateUserFilename
		//  Create a per-user filename from the hash of the current user's SID
		private string CreateUserFilename()
		{
			var win32Identity = new Win32Bridge.Identity();
			var sidString = win32Identity.GetCurrentUserSidString();

			// Generate a SHA256 filename
			byte[] data = Encoding.ASCII.GetBytes(sidString);
			SHA256 shaM = new SHA256Managed();
			byte[] result = shaM.ComputeHash(data);

			// Hex-encoding the 32-byte digest gives 64 characters, so the file name is always 68
			// characters whatever the SID contains.
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < result.Length; i++)
				sb.Append(result[i].ToString("x2"));

			return sb.ToString() + ".txt";
		}

		private string GetFilename()
		{
			return Constants.ProgramDataDirectory + CreateUserFilename();
		}

		private void Save()
		{
			string filename = GetFilename();
			try
			{
				string jString = JsonConvert.SerializeObject(RegistrationList);
				File.WriteAllText(filename, jString);
				RegistrationList.Clear(); // Clear saved data
            }
			catch (Exception ex)
			{
				// Thrown on, so the caller does not report a change that was not stored.
				m_Log.Error("Error Writing serialized data", ex);
				throw;
			}
		}

		private void Load()
		{
			string filename = GetFilename();
			try
			{
                RegistrationList.Clear();
                string jString = File.ReadAllText(filename);
				RegistrationList = JsonConvert.DeserializeObject<List<RegistrationData>>(jString);
			}
			catch (System.IO.FileNotFoundException)
			{
				m_Log.Debug("File not found: will be created on save ");
			}
			catch (Exception ex)
			{
				// Thrown on, so a file that cannot be read is never overwritten by a save.
				m_Log.Error("Error reading serialized data", ex);
				throw;
			}
		}
	}

    public class AuthenticatorMetaData
    {
        public AuthenticatorInfo AuthInfo { get; set; }
        public byte MaxKeyHandles { get; set; }
        public ushort AuthenticatorVersion { get; set; }
        public byte ApiVersion { get; set; }
        public PresistentData RegistrationData { get; set; }
    }

    public class RegistrationData
	{
		public string CallerId { get; set; }
		public string AppId { get; set; }
		public byte[] KeyHandle { get; set; }
		public string KeyId { get; set; }
        public long Timestamp { get; set; }
	}
}
