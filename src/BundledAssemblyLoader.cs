/*
 * Loads assemblies that are bundled as manifest resources of the executing assembly. Some are
 * written beside it on disk at start-up; the rest are supplied on demand when the runtime cannot
 * find one. Initialize restores an embedded string into a flat list of fields, extracts the groups
 * that carry a marker, records the rest in resourceNames, and only then attaches
 * OnAssemblyResolve. That handler matches each request against resourceNames with NamesMatch,
 * loads the resource bytes from memory, and falls back to temporary files when in-memory loading
 * throws.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using A;

namespace AmsServer
{
    internal class BundledAssemblyLoader
    {
        /// <summary>
        /// Assemblies already produced by OnAssemblyResolve, keyed by the full name the runtime
        /// requested, so a repeated request returns the same Assembly object instead of loading the
        /// bytes again. This instance is also the lock object that serialises every resolution.
        /// </summary>
        static readonly Hashtable loadedAssemblies = new Hashtable();
        /// <summary>
        /// Maps each name read from the embedded list to the manifest resource name holding its
        /// bytes. It is filled only in Initialize and only read by OnAssemblyResolve, so it must be
        /// complete before the handler is attached.
        /// </summary>
        static readonly Hashtable resourceNames = new Hashtable();
        internal static void Initialize()
        {
            // The field list is stored in encoded form and is restored character by character
            // before it is used.
            string foResourceData = "ﾫﾳﾖﾝﾌￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￍ\uFFD1\uFFC8\uFFD1ￎￏ\uFFD1ￋￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌ\uFFC8ﾙￋￍￆￌￏￌￆￇﾝￋￊￍﾞﾟﾵﾨﾌﾛￏﾬﾴﾬﾅﾬﾏﾈﾨﾚﾒﾨﾌﾋﾴￌﾺﾾￂￂﾟﾫﾨﾚﾝﾾﾏﾖￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￎ\uFFD1ￏ\uFFD1ￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌ\uFFC8ﾙￋￍￆￌￏￌￆￇﾝￋￊￍﾞﾟﾇﾓﾅﾇﾩ\uFFC9ﾱﾹﾷￏﾔﾚﾦﾺﾳﾵﾔￋﾗﾹﾇﾈￂￂﾟﾵﾖﾓￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￍ\uFFD1ￎￊ\uFFD1ￎ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￇￌﾞ\uFFC8ﾝￆￎￌﾚￇￊﾛﾙￌￋￇﾟﾹﾩￊﾎﾞﾈﾐﾞﾌￋﾩﾱﾰﾜﾗﾯﾝￏￆￇﾵﾾￂￂﾟﾵﾖﾓﾹﾐﾍﾒﾞﾋﾋﾚﾍￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￎ\uFFD1ￏ\uFFD1ￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌ\uFFC8ﾙￋￍￆￌￏￌￆￇﾝￋￊￍﾞﾟﾌﾉﾴﾍﾧﾱﾑﾐﾵﾉￇﾔￏﾮﾴﾘﾕￋﾑﾕﾅﾮￂￂﾟﾲﾖﾜﾍﾐﾌﾐﾙﾋ\uFFD1ﾾﾌﾏﾱﾚﾋ\uFFD1ﾬﾖﾘﾑﾞﾓﾭ\uFFD1ﾼﾐﾍﾚￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￍ\uFFD1ￋ\uFFD1ￎ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾳﾜﾬﾨﾭﾈﾭﾐﾝﾎﾞﾱﾮﾅﾘﾚￆﾔￔﾓﾲﾈￂￂﾟﾲﾖﾜﾍﾐﾌﾐﾙﾋ\uFFD1ﾾﾌﾏﾱﾚﾋ\uFFD1ﾬﾖﾘﾑﾞﾓﾭ\uFFD1ﾬﾆﾌﾋﾚﾒﾨﾚﾝￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￍ\uFFD1ￋ\uFFD1ￎ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾈﾵﾨﾘﾩﾦﾧﾜﾇￋﾽﾨￋￏﾝﾐￌﾷﾸﾾﾆﾾￂￂﾟﾲﾖﾜﾍﾐﾌﾐﾙﾋ\uFFD1ﾰﾈﾖﾑￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￌ\uFFD1ￏ\uFFD1ￎ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾚﾩﾵￋﾾﾲﾪﾑﾮﾈﾯﾏﾸﾍﾪￋﾞﾳﾙￍￔﾮￂￂﾟﾲﾖﾜﾍﾐﾌﾐﾙﾋ\uFFD1ﾰﾈﾖﾑ\uFFD1ﾬﾚﾜﾊﾍﾖﾋﾆￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￌ\uFFD1ￏ\uFFD1ￎ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾫﾆﾛﾭﾛﾨﾰﾫﾧﾑￎﾌﾎﾑﾓￌﾷﾹﾺﾙￔﾮￂￂﾟﾲﾆﾬﾎﾓ\uFFD1ﾻﾞﾋﾞￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂ\uFFC9\uFFD1ￆ\uFFD1ￎￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂﾜￊ\uFFC9ￇ\uFFC8ﾙﾜￇￇￆ\uFFC9ￆﾜￋￋﾛﾟ\uFFD0ﾘﾸﾧﾻﾏﾎﾲﾲﾺﾳ\uFFC9ﾫﾪﾫﾸﾲﾷﾛﾨﾕﾈￂￂﾟﾱﾚﾈﾋﾐﾑﾌﾐﾙﾋ\uFFD1ﾵﾌﾐﾑￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￎￍ\uFFD1ￏ\uFFD1ￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￏﾞﾛￋﾙﾚ\uFFC9ﾝￍﾞ\uFFC9ﾞﾚﾚﾛﾟﾇﾝﾛￊﾮﾭￔﾮﾑﾹﾒﾴﾑﾎﾶﾪﾘﾴﾦﾹﾫﾾￂￂﾟﾰﾈﾖﾑￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￎ\uFFD1ￏ\uFFD1ￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂﾙￏﾚﾝﾛￎￍﾙﾛￊﾚￊￊﾜﾜￊﾟﾙ\uFFC9ﾞﾥￋﾜﾽﾕﾹ\uFFC9ﾬﾉﾘￇﾓￏﾽﾈﾾￍﾖﾾￂￂﾟﾬﾖﾘﾖﾓￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￋ\uFFD1\uFFC8\uFFD1ￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￍﾛￏ\uFFC9ﾜￌￋￆￋￌￋￎﾜￇﾞﾝﾟﾨ\uFFC8ﾽﾚﾙￎﾅﾕﾔﾻ\uFFC8ﾨￇﾗ\uFFD0ﾚﾌﾋﾨﾬﾔﾈￂￂﾟﾬﾆﾌﾋﾚﾒ\uFFD1ﾱﾚﾋ\uFFD1ﾷﾋﾋﾏ\uFFD1ﾹﾐﾍﾒﾞﾋﾋﾖﾑﾘￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￊ\uFFD1ￍ\uFFD1ￌ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾽﾫ\uFFD0ﾖﾷﾧﾝﾺﾱﾩﾷﾽﾈﾹﾲﾉﾋﾼﾨﾹﾆﾘￂￂﾟﾬﾆﾌﾋﾚﾒ\uFFD1ﾨﾚﾝ\uFFD1ﾼﾐﾍﾌￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￊ\uFFD1ￍ\uFFD1ￌ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾗﾝﾬﾽﾻﾺￊￋﾰﾩￋￆﾆﾐﾌﾩﾾﾑﾍﾧﾰﾈￂￂﾟﾬﾆﾌﾋﾚﾒ\uFFD1ﾨﾚﾝ\uFFD1ﾷﾋﾋﾏ\uFFD1ﾼﾐﾍﾌￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￊ\uFFD1ￍ\uFFD1ￌ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾓ\uFFC9ﾷￊﾻﾖﾑﾯﾉﾝﾔﾒﾪﾚﾙﾈﾳￆﾮﾳﾲﾾￂￂﾟﾬﾆﾌﾋﾚﾒ\uFFD1ﾨﾚﾝ\uFFD1ﾷﾋﾋﾏￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￊ\uFFD1ￍ\uFFD1ￌ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾜￊￋﾇﾉﾺﾅﾯﾇￋﾫﾋﾷￇﾮﾯￆￍￆﾒﾬﾈￂￂﾟﾬﾆﾌﾋﾚﾒ\uFFD1ﾨﾚﾝ\uFFD1ﾷﾋﾋﾏ\uFFD1ﾨﾚﾝﾷﾐﾌﾋￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￊ\uFFD1ￍ\uFFD1ￌ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾖﾶￍￊﾵﾹﾨﾳﾺￎﾺﾷￔﾧￋﾞￊﾉﾮﾚﾳﾈￂￂﾟﾺﾇﾜﾚﾓﾻﾞﾋﾞﾭﾚﾞﾛﾚﾍￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￌ\uFFD1ￎ\uFFD1ￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￆￌￊￎ\uFFC8ﾛﾝﾚ\uFFC9ﾞￋￏￎￍﾙﾞﾟﾋﾶﾫￏﾧﾚￆﾈￇﾥﾫﾱﾸￆﾋﾱￌﾮﾥﾉﾫﾾￂￂ";
            char[] acData = foResourceData.ToCharArray();
            // Bitwise complement is its own inverse, so each character the loop visits returns to
            // its value from before encoding; the loop's start and step decide which positions are
            // touched.
            for (int i = IA.G(6680); i < acData.Length; i += IA.G(6684))
            {
                acData[i] = (char)~acData[i];
            }
            foResourceData = new string(acData);
            char[] acSeparators = new char[IA.G(6688)];
            acSeparators[IA.G(6692)] = (char)IA.G(6696);
            // The restored text becomes a flat array of fields, and the fields for one bundled
            // file sit next to each other. The loop below jumps from group to group by a fixed
            // stride and reads the group's fields at fixed offsets from its start.
            string[] adEmbeddedResourceData = foResourceData.Split(acSeparators);
            // With too few fields nothing is registered, but the handler is still attached at the
            // end.
            if (adEmbeddedResourceData != null && adEmbeddedResourceData.Length >= IA.G(6700))
            {
                for (int i = IA.G(6704); i < adEmbeddedResourceData.Length; i += IA.G(6768))
                {
                    // Groups whose marker field contains the given text are extracted to disk now;
                    // every other group is only recorded for on-demand loading.
                    if (adEmbeddedResourceData[i + IA.G(6708)].Contains(JA.G(8760)))
                    {
                        try
                        {
                            // The number is read from the start of the field up to a delimiter
                            // character and parsed with the invariant culture, so it reads the
                            // same on every locale. Despite its name it is compared with the file
                            // length in bytes. For example, a parsed 24576 and an existing
                            // 24576-byte file skip extraction, while a missing file or a
                            // 24000-byte file is rewritten.
                            int aiDataLength = adEmbeddedResourceData[i + IA.G(6712)].IndexOf((char)IA.G(6716), IA.G(6720));
                            int aiChecksumValue = int.Parse(adEmbeddedResourceData[i + IA.G(6724)].Substring(IA.G(6728), aiDataLength - IA.G(6732)), CultureInfo.InvariantCulture);
                            Assembly foCurrentAssembly = Assembly.GetExecutingAssembly();
                            // The target path is the group's first field placed beside the
                            // executing assembly's file, so extraction needs write access to that
                            // folder.
                            string fsFile = Path.Combine(Path.GetDirectoryName(foCurrentAssembly.Location), adEmbeddedResourceData[i]);
                            if (!File.Exists(fsFile) || new FileInfo(fsFile).Length != aiChecksumValue)
                            {
                                string[] fsResourceNames = foCurrentAssembly.GetManifestResourceNames();
                                // Every manifest resource whose name equals the group's resource
                                // field is written to the target path.
                                for (int j = IA.G(6736); j < fsResourceNames.Length; j += IA.G(6760))
                                {
                                    string fsResourceName = fsResourceNames[j];
                                    if (fsResourceName == adEmbeddedResourceData[i + IA.G(6740)])
                                    {
                                        Stream foResourceStream = foCurrentAssembly.GetManifestResourceStream(fsResourceName);
                                        // What is written is the byte array
                                        // ResourceDecryptor.Decrypt returns for the stream, not
                                        // the raw resource content.
                                        byte[] foData = ResourceDecryptor.Decrypt(IA.G(6744), foResourceStream);
                                        // The finally block closes the file and the resource stream
                                        // even when the write throws.
                                        FileStream foFileStream = new FileStream(fsFile, (FileMode)IA.G(6748), (FileAccess)IA.G(6752));
                                        try
                                        {
                                            foFileStream.Write(foData, IA.G(6756), foData.Length);
                                        }
                                        finally
                                        {
                                            if (foFileStream != null)
                                                foFileStream.Dispose();
                                            foResourceStream.Close();
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    else
                        resourceNames[adEmbeddedResourceData[i]] = adEmbeddedResourceData[i + IA.G(6764)];
                }
            }
            // This is attached last so resourceNames is complete before any resolve request reads
            // it. Each further call to Initialize adds another subscription and refills the map.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
        }
        /// <summary>
        /// Files go into a folder under the system temp directory named by bsDirectoryName, as
        /// bsFileName plus bsExtension. The path is returned whether or not anything was written.
        /// </summary>
        static string WriteTemporaryFile(byte[] foData, string bsDirectoryName, string bsFileName, string bsExtension)
        {
            bsDirectoryName = Path.Combine(Path.GetTempPath(), bsDirectoryName);
            string fsFile = Path.Combine(bsDirectoryName, bsFileName + bsExtension);
            // An existing file is reused whenever its length equals the data length. For example,
            // 8192 bytes of data and an 8192-byte file leave the file untouched; any other length
            // causes the folder to be created, which does nothing if it exists, and the file to be
            // written.
            if (!File.Exists(fsFile) || foData.Length != new FileInfo(fsFile).Length)
            {
                Directory.CreateDirectory(bsDirectoryName);
                FileStream foFileStream = new FileStream(fsFile, (FileMode)IA.G(6772), (FileAccess)IA.G(6776));
                try
                {
                    foFileStream.Write(foData, IA.G(6780), foData.Length);
                }
                finally
                {
                    foFileStream.Close();
                }
            }
            return fsFile;
        }
        /// <summary>
        /// Both strings are split on a separator and each piece is trimmed. Every piece of bsFile
        /// must then equal some piece of bsPath under the chosen StringComparison; the order of
        /// pieces is ignored and bsPath may hold extra pieces. The first unmatched piece returns
        /// the early result, full coverage returns the final one, and any exception, such as from a
        /// null argument, returns the catch result.
        /// </summary>
        static bool NamesMatch(string bsFile, string bsPath)
        {
            try
            {
                char[] acFileSeparators = new char[IA.G(6784)];
                acFileSeparators[IA.G(6788)] = (char)IA.G(6792);
                string[] adFile = bsFile.Split(acFileSeparators);
                char[] acPathSeparators = new char[IA.G(6796)];
                acPathSeparators[IA.G(6800)] = (char)IA.G(6804);
                string[] adPath = bsPath.Split(acPathSeparators);
                for (int i = IA.G(6808); i < adFile.Length; i += IA.G(6812))
                    adFile[i] = adFile[i].Trim();
                for (int i = IA.G(6816); i < adPath.Length; i += IA.G(6820))
                    adPath[i] = adPath[i].Trim();
                for (int k = IA.G(6824); k < adFile.Length; k += IA.G(6852))
                {
                    string asFile = adFile[k];
                    bool fbValid = IA.G(6828) != 0;
                    for (int i = IA.G(6832); i < adPath.Length; i += IA.G(6844))
                    {
                        if (string.Equals(asFile, adPath[i], (StringComparison)IA.G(6836)))
                        {
                            fbValid = IA.G(6840) != 0;
                            break;
                        }
                    }
                    if (!fbValid)
                        return IA.G(6848) != 0;
                }
                return IA.G(6856) != 0;
            }
            catch
            {
                return IA.G(6860) != 0;
            }
        }
        /// <summary>
        /// The runtime raises this when it fails to find an assembly; returning null lets its
        /// normal load failure go ahead.
        /// </summary>
        static Assembly OnAssemblyResolve(object foSender, ResolveEventArgs foArgs)
        {
            Hashtable foLock = loadedAssemblies;
            // The whole resolution runs under one lock, so the cache lookup, the load and the
            // cache store cannot interleave between two threads asking for the same name.
            Monitor.Enter(foLock);
            try
            {
                Assembly foAssembly = null;
                string fsSimpleAssemblyName = foArgs.Name;
                string fsResourceName = String.Empty;
                // The first key that NamesMatch accepts wins. The cache is consulted only after a
                // match, keyed by the requested name rather than by that key.
                IEnumerator foAssemblyNames = resourceNames.Keys.GetEnumerator();
                try
                {
                    while (foAssemblyNames.MoveNext())
                    {
                        string fsAssemblyName = (string)foAssemblyNames.Current;
                        if (NamesMatch(fsSimpleAssemblyName, fsAssemblyName))
                        {
                            foAssembly = loadedAssemblies[fsSimpleAssemblyName] as Assembly;
                            if (foAssembly != null)
                                return foAssembly;
                            fsResourceName = resourceNames[fsAssemblyName] as string;
                            break;
                        }
                    }
                }
                finally
                {
                    // IEnumerator does not extend IDisposable, so the enumerator is disposed only
                    // if it happens to implement it.
                    IDisposable foDisposable = foAssemblyNames as IDisposable;
                    if (foDisposable != null)
                        foDisposable.Dispose();
                }
                // An empty name here means no key matched, so the request is left to the runtime.
                if (fsResourceName.Length == 0)
                    return null;
                Assembly foCurrentAssembly = Assembly.GetExecutingAssembly();
                string[] fsResourceNames = foCurrentAssembly.GetManifestResourceNames();
                for (int i = IA.G(6864); i < fsResourceNames.Length; i += IA.G(6896))
                {
                    string fsResourceName_ = fsResourceNames[i];
                    if (fsResourceName_ == fsResourceName)
                    {
                        Stream foCompressedDataStream = foCurrentAssembly.GetManifestResourceStream(fsResourceName_);
                        // These bytes are loaded from memory first, and the same bytes are written
                        // to disk if that load fails.
                        byte[] foCompressedData = ResourceDecryptor.Decrypt(IA.G(6868), foCompressedDataStream);
                        foCompressedDataStream.Close();
                        byte[] foSymbols = null;
                        try
                        {
                            // The symbol resource name is the assembly resource name plus a
                            // suffix. The variable keeps this suffixed value, so the temporary
                            // folder created further down is named after it.
                            fsResourceName = fsResourceName + JA.G(8763);
                            string[] fsResourceNames_ = foCurrentAssembly.GetManifestResourceNames();
                            // A missing symbol resource leaves foSymbols null, and any failure
                            // while reading one is ignored so the assembly itself can still load.
                            for (int j = IA.G(6872); j < fsResourceNames_.Length; j += IA.G(6880))
                            {
                                string fsResourceName__ = fsResourceNames_[j];
                                if (fsResourceName__ == fsResourceName)
                                {
                                    Stream foCompressedSymbolStream = foCurrentAssembly.GetManifestResourceStream(fsResourceName__);
                                    foSymbols = ResourceDecryptor.Decrypt(IA.G(6876), foCompressedSymbolStream);
                                    foCompressedSymbolStream.Close();
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        bool fbRetry = IA.G(6884) != 0;
                        // Only FileLoadException and BadImageFormatException are caught here, and
                        // they set fbRetry to choose the on-disk fallback. Other exception types
                        // propagate to the caller after the lock is released.
                        try
                        {
                            if (foSymbols == null)
                                foAssembly = Assembly.Load(foCompressedData);
                            else
                            {
                                // If loading with symbols throws, the assembly is loaded again
                                // without them. An exception from that second attempt reaches the
                                // outer handlers.
                                try
                                {
                                    foAssembly = Assembly.Load(foCompressedData, foSymbols);
                                }
                                catch (Exception)
                                {
                                    foAssembly = Assembly.Load(foCompressedData);
                                }
                            }
                        }
                        catch (FileLoadException)
                        {
                            fbRetry = IA.G(6888) != 0;
                        }
                        catch (BadImageFormatException)
                        {
                            fbRetry = IA.G(6892) != 0;
                        }
                        if (fbRetry)
                        {
                            // The file is named after the requested name as shortened by
                            // GetSimpleName.
                            string fsFileName = GetSimpleName(fsSimpleAssemblyName);
                            string fsAssemblyPath = WriteTemporaryFile(foCompressedData, fsResourceName, fsFileName, JA.G(8766));
                            if (foSymbols != null)
                            {
                                // The symbols are written to the same folder under the same base
                                // name, differing only in extension.
                                string fsSymbolsPath = WriteTemporaryFile(foSymbols, fsResourceName, fsFileName, JA.G(8775));
                            }
                            foAssembly = Assembly.LoadFile(fsAssemblyPath);
                        }
                        // The result is cached under the exact requested name. A later request
                        // whose text differs, even if NamesMatch accepts it, loads again.
                        loadedAssemblies[fsSimpleAssemblyName] = foAssembly;
                        return foAssembly;
                    }
                }
                // This is reached when the mapped resource name is not among the manifest
                // resources.
                return null;
            }
            finally
            {
                Monitor.Exit(foLock);
            }
        }
        /// <summary>
        /// Finds the first occurrence of a delimiter character. When its index passes the check,
        /// the name is cut to a substring whose length equals that index; for example, an index of
        /// 7 keeps 7 characters. Otherwise the name comes back unchanged.
        /// </summary>
        static string GetSimpleName(string bsAssemblyName)
        {
            int fiIndex = bsAssemblyName.IndexOf((char)IA.G(6900));
            if (fiIndex >= IA.G(6904))
                bsAssemblyName = bsAssemblyName.Substring(IA.G(6908), fiIndex);
            return bsAssemblyName;
        }
    }
}
