/*
 * Database settings for an unencrypted database in the given file. The application version comes
 * from the executing assembly, and the minimum version is 1.0.
 */
using QuabeNix.Data;
using System;

namespace QuabeNix.GalmeVia
{
	internal class Schema : IDatabaseSchema
	{
		public string ApplicationEncryptionKey
		{
			get
			{
				return "";
			}
		}

		public Schema(string fileName)
		{
			FileName = fileName;
		}

		public string SystemEncryptionKey
		{
			get
			{
				return null;
			}
		}

		public Version ApplicationVersion
		{
			get
			{
				return AppInfo.Executing.Version;
			}
		}

		public Version MinimumVersion
		{
			get
			{
				return new Version(1, 0);
			}
		}

		public string FileName { get; }

		public DatabaseEncryptionMethod EncryptionMethod
		{
			get { return DatabaseEncryptionMethod.NotEncrypted; }
		}

		/// <summary>
		/// Initialize and PostInitialize have empty bodies, so no upgrade step runs for any old
		/// version.
		/// </summary>
		public void Initialize(Version oldVersion)
		{

		}

		public void PostInitialize(Version oldVersion)
		{

		}
	}
}
