/*
 * Keeps a transfer connection type and its properties in one encrypted JSON file in the common
 * data folder, and builds a storage client from them. Each read decrypts and parses the whole
 * file. Each write reads the file, changes one member and writes the whole file back, so setting
 * Type keeps TransferProperties and the reverse. A file that can't be read, decrypted or parsed is
 * deleted and treated as absent. The public accessors and ResetToDefault throw unless
 * SecurityUtils.ValidateHPAssembly passes, and BuildCustomStorageClient reads the file directly.
 */
using System;
using System.IO;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Security;
using IXVEVO.Smarttce.TransferInterface;
using IXVEVO.Smarttce.TransferInterface.Amazon;
using IXVEVO.Smarttce.TransferInterface.ApolloDataPlatform;
using IXVEVO.Smarttce.TransferInterface.Hadoop;
using IXVEVO.Smarttce.TransferInterface.Utils;
using log4net;
using Newtonsoft.Json;
using IXVEVO.Smarttce.TransferInterface.CpsConfig;

namespace IXVEVO.ActiveHealth.API.Configuration
{
   public sealed class ActiveHealthTransferConfiguration
   {
      private static readonly ILog LOG =  log4net.LogManager.GetLogger(typeof (ActiveHealthTransferConfiguration));

      private static readonly string CONFIGURATION_FILE_PATH = Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "transfer.config");

      /// <summary>
      /// The shape stored in the file. Type is nullable so a file can hold properties before a
      /// connection type is chosen.
      /// </summary>
      private class TransferConfiguration
      {  
         public ConnectionType? Type { get; set; }
         public TransferPropertiesWrapper TransferProperties { get; set; }
      }

      /// <summary>
      /// One object implements every provider's properties interface, so a single stored value can
      /// be cast to whichever interface the chosen connection type needs. The groups below hold the
      /// Adp, Hdfs and Aws settings.
      /// </summary>
      public class TransferPropertiesWrapper : BaseCloudProperties, IAmazonProperties, IApolloProperties, IHadoopProperties, ITransferInterfaceProperties, ICpsProperties
      {
         public string AdpEndpoint { get; set; }
         public string AdpUid { get; set; }
         public string AdpApplication { get; set; }
         public string AdpContent { get; set; }
         public bool AdpStructured { get; set; }
         public string AdpSecretKey { get; set; }
         public string AdpValidHashes { get; set; }

         public string HdfsUser { get; set; }
         public string HdfsEndpoint { get; set; }
         public bool HdfsSingleNode { get; set; }

         public string AwsRegionEndpoint { get; set; }
         public string AwsCognitoCredentials { get; set; }
         public string AwsCognitoIdentityPool { get; set; }
         public string AwsCognitoIdentityId { get; set; }
      }

      /// <summary>
      /// Returns null when the file is absent. Any failure while reading, decrypting or
      /// deserializing deletes the file and returns null, so the next write starts from an empty
      /// configuration.
      /// </summary>
      private static TransferConfiguration DeserializeConfiguration ()
      {
         if (!File.Exists(CONFIGURATION_FILE_PATH)) {
            return null;
         }

         try {
            string encryptedCfg = File.ReadAllText (CONFIGURATION_FILE_PATH);
            string decryptedCfg = CryptoUtils.DecryptString(encryptedCfg);
            return JsonConvert.DeserializeObject<TransferConfiguration> (decryptedCfg);
         }
         catch (Exception)  {
            File.Delete(CONFIGURATION_FILE_PATH);
            return null;
         }
      }

      /// <summary>
      /// Writes the whole configuration as encrypted JSON, overwriting the file. Errors are not
      /// caught here.
      /// </summary>
      private static void SerializeConfiguration (TransferConfiguration configuration)
      {
         string jsonConfiguration = JsonConvert.SerializeObject (configuration);
         string encryptedConfiguration = CryptoUtils.EncryptString(jsonConfiguration);
         File.WriteAllText (CONFIGURATION_FILE_PATH, encryptedConfiguration);
      }

      public static ConnectionType? Type
      {
         get {
            if (!SecurityUtils.ValidateHPAssembly ()) {
               throw new Exception ("Assembly isn't signed by IXVEVO, access denied");
            }
            TransferConfiguration cfg = DeserializeConfiguration();
            // Null when there is no file or when the type was never set.
            return (cfg != null) ? cfg.Type : (ConnectionType?)null ;
         }
         set {
            if (!SecurityUtils.ValidateHPAssembly ()) {
               throw new Exception ("Assembly isn't signed by IXVEVO, access denied");
            }
            // Starts from an empty configuration when none is stored, and keeps any properties
            // already saved.
            TransferConfiguration cfg = DeserializeConfiguration () ?? new TransferConfiguration();
            cfg.Type = value;
            SerializeConfiguration (cfg);
         }
      }

      public static TransferPropertiesWrapper TransferProperties
      {
         get {
            if (!SecurityUtils.ValidateHPAssembly ()) {
               throw new Exception ("Assembly isn't signed by IXVEVO, access denied");
            }
            TransferConfiguration cfg = DeserializeConfiguration ();
            return (cfg != null) ? cfg.TransferProperties : null;
         }
         set {
            if (!SecurityUtils.ValidateHPAssembly ()) {
               throw new Exception ("Assembly isn't signed by IXVEVO, access denied");
            }
            // Starts from an empty configuration when none is stored, and keeps any type already
            // saved.
            TransferConfiguration cfg = DeserializeConfiguration () ?? new TransferConfiguration();
            cfg.TransferProperties = value;
            SerializeConfiguration (cfg);
         }
      }

      public static void ResetToDefault()
      {
         if (!SecurityUtils.ValidateHPAssembly ()) {
            throw new Exception ("Assembly isn't signed by IXVEVO, access denied");
         }
         // Removing the file makes later reads return null until a setter writes again.
         File.Delete(CONFIGURATION_FILE_PATH);
      }

      /// <summary>
      /// Returns null unless both the type and the properties are stored. Each connection type
      /// casts the shared wrapper to its own interface and builds with the matching policy. Any
      /// other type also gives null.
      /// </summary>
      public static StorageClient BuildCustomStorageClient()
      {
         TransferConfiguration cfg = DeserializeConfiguration();
         if ((cfg == null) || (cfg.Type == null) || (cfg.TransferProperties == null))
            return null;
         switch ((ConnectionType)cfg.Type)
         {
            case ConnectionType.Apollo:
               return new ConnectionBuilder().SetApolloProperties((IApolloProperties) cfg.TransferProperties).Build(ConnectionPolicy.Apollo);
            case ConnectionType.Hadoop:
               return new ConnectionBuilder().SetHadoopProperties((IHadoopProperties) cfg.TransferProperties).Build(ConnectionPolicy.Hadoop);
            case ConnectionType.Amazon:
               return new ConnectionBuilder().SetAmazonProperties((IAmazonProperties)cfg.TransferProperties).Build(ConnectionPolicy.Amazon);
            default:
               return null;
         }
      }
   }
}
