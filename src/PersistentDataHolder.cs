/*
 * Keeps the engine's persistent data (accounts, execution settings and margin settings) in a
 * binary file in a PaperTrading folder under the application data path, named by the ID given to
 * Init. Init must run first: it sets the ID that the file path is built from, then loads the file
 * if it exists or builds defaults. SaveState writes Data back with BinaryFormatter, creating the
 * folder when needed and granting access to folder and file. Loading goes through StateBinder,
 * which limits the types the file may contain, and replaces a null Margin with a new
 * MarginSettings, so Data.Margin is never null after Init.
 */
namespace PaperTrading.Engine
{
   using System;

   [Serializable]
   class PersistentDataHolder
   {
      public void Init(string dataID)
      {
         DataID = dataID;
         // Both branches assign Data, so Data is non-null after Init; a file that exists but fails
         // to deserialize throws out of Init instead of falling back to defaults.
         if (System.IO.File.Exists(FileName))
            LoadState();
          else
            InitDefault();      
      }

      public void SaveState()
      {
         // Access is granted to the folder only when it is created here; an existing folder is
         // left as it is.
         if(! System.IO.Directory.Exists(DirectoryName))
         {
            System.IO.Directory.CreateDirectory(DirectoryName);
            SimplesNET.FileHelper.GrantAccess(DirectoryName, true);
         }
         var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
         // FileMode.Create truncates any earlier state, and FileShare.None keeps other readers and
         // writers out while it is written.
         using (var stream = new System.IO.FileStream(FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
            formatter.Serialize(stream, Data);
         // Access is granted after each write, so a file recreated by this call gets it too.
         SimplesNET.FileHelper.GrantAccess(FileName, true);
      }

      private void LoadState()
      {
         var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { Binder = new StateBinder() };
         using (var FSin = System.IO.File.OpenRead(FileName))
         {
            var data = (PersistentData)formatter.Deserialize(FSin);
            // Runs before Data is assigned, so callers never see a loaded state whose Margin is
            // null.
            if (data.Margin == null)
            {
               data.Margin = new MarginSettings();
            }
            Data = data;
         }
      }

      public PersistentData Data {get; private set;}

      public void InitDefault()
      {
         // Defaults: one account "SIM 001" in USD with DEFAULT_BALANCE_VALUE (100000), delays of
         // 100 to 1000 ms, and margins of 0.01 forex, 0.1 futures and 0 stock.
         Data = new PersistentData
                   {
                      Accounts = new[] 
                                   {
                                      new Account
                                      {
                                         Balance = Utils.DEFAULT_BALANCE_VALUE,
                                         Currency = "USD",
                                         CurrencyCode = ATPluginInterfaceInterop.MTPA_MCSymbolCurrency.MTPA_McSymbolCurrencyUSD,
                                         Name = "SIM 001"
                                      }
                                   },
                      Settings = new ExecutionSettings{ MinCommunicationDelay = 100, MaxCommunicationDelay = 1000 },
                      Margin = new MarginSettings{ForexMargin = 0.01M, FuturesMargin = 0.1M, StockMargin = 0M}
                   };
      }

      private string DirectoryName
      {
         get {return ProductPathInfo.ProductPathInfo.ApplicationData  + @"\PaperTrading";}
      }

      private string FileName
      {
         // For DataID "x" this gives the application data path followed by \PaperTrading\x.
         get { return DirectoryName + @"\" + DataID; }
      }

      private string DataID;

      /// <summary>
      /// The file is read back only as the types the state is written with: the product's
      /// entities and settings, the host's order and symbol structs, enums and List&lt;int&gt;. Any
      /// other type in it stops the load, so a replaced file cannot build other objects.
      /// </summary>
      private sealed class StateBinder : System.Runtime.Serialization.SerializationBinder
      {
         public override Type BindToType(string assemblyName, string typeName)
         {
            // throwOnError is true, so a type name that cannot be resolved throws here rather than
            // reaching the checks below as null.
            Type type = Type.GetType(typeName + ", " + assemblyName, true);
            // Arrays are judged by their element type, so an array of an allowed type is allowed
            // too.
            Type element = type.IsArray ? type.GetElementType() : type;
            if (element == typeof(PersistentData) || element == typeof(System.Collections.Generic.List<int>) || element.IsEnum
                || element.Namespace == "ATPluginInterfaceInterop"
                || (element.Namespace == "PaperTrading" && element.Assembly == typeof(PersistentData).Assembly))
               return type;
            throw new System.Runtime.Serialization.SerializationException("Unexpected type in the saved state: " + typeName);
         }
      }
   }
}
