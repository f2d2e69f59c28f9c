/*
 * Pairs a native library file path with an issuer name and keeps two lazily created shared
 * instances for known issuers. DllFilePath resolves a library that actually exists on disk,
 * preferring the given instance's own path before trying fixed fallback locations.
 */
using System;

namespace NorleBex
{
    public class IssuerInfo
    {
        private string dllFilePath;
        private string issuerName;

        public String DLLFile
        {
            get { return dllFilePath; }

            set { dllFilePath = value; }
        }

        public String Issuer
        {
            get { return issuerName;}

            set { issuerName = value; }
        }
        
        /*
         *MCDR:   C:\Program Files\Oberthur Technologies\AWP\DLLs\OCSCryptolib_P11.dll 
         *Trust:  C:\Windows\System32\eps2003csp11.dll
         */
        private static IssuerInfo MCDR;
        private static IssuerInfo ESEAL;

        /// <summary>
        /// info must not be null, since its path is read directly; returns null when neither its
        /// path nor either fallback file exists.
        /// </summary>
        public static String DllFilePath(IssuerInfo info)
        {
            if(System.IO.File.Exists(info.dllFilePath))
            {
                return info.dllFilePath;
            }

            String mcdrPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) +
                    "\\Oberthur Technologies\\AWP\\DLLs\\OCSCryptolib_P11.dll";
            String trustPath = System.Environment.SystemDirectory + "\\eps2003csp11.dll";

            // The system-directory file is tried before the Program Files one, so when both exist
            // it wins regardless of which issuer was passed.
            if (System.IO.File.Exists(trustPath)){
                return trustPath;
            }
            else if (System.IO.File.Exists(mcdrPath)){
                return mcdrPath;
            }

            return null;
        }

        public static IssuerInfo Mcdr()
        {
            // The first call builds and caches the instance; later calls return that same object,
            // so values changed through its setters are seen by every caller.
            if (MCDR != null)
               return MCDR;

            MCDR = new IssuerInfo();

            MCDR.dllFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) +
                "\\Oberthur Technologies\\AWP\\DLLs\\OCSCryptolib_P11.dll";

            MCDR.issuerName = "MCDR 2019";

            return MCDR;
        }
        
        public static IssuerInfo ESeal()
        {
            // Cached the same way as Mcdr().
            if(ESEAL != null)
                return ESEAL;

            ESEAL = new IssuerInfo();

            ESEAL.dllFilePath = System.Environment.SystemDirectory + "\\eps2003csp11.dll";
            ESEAL.issuerName = "Egypt Trust Sealing CA";
            return ESEAL;
        }

        public IssuerInfo()
        {
            
        }
        


    }
}
