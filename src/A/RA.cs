using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace A
{
    /// <summary>
    /// Writes bundled files beside the program at startup and loads bundled libraries from the
    /// program's own resources when the runtime cannot find them.
    /// </summary>
    internal class RA
    {
        static readonly Hashtable loadedAssemblies = LD.G();
        static readonly Hashtable resourceNames = LD.G();
        internal static void G()
        {
            string foResourceData = "ﾫﾳﾖﾝﾌￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￍ\uFFD1\uFFC8\uFFD1ￎￏ\uFFD1ￋￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌ\uFFC8ﾙￋￍￆￌￏￌￆￇﾝￋￊￍﾞﾟﾵﾨﾌﾛￏﾬﾴﾬﾅﾬﾏﾈﾨﾚﾒﾨﾌﾋﾴￌﾺﾾￂￂﾟﾫﾨﾚﾝﾾﾏﾖￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￎ\uFFD1ￏ\uFFD1ￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌ\uFFC8ﾙￋￍￆￌￏￌￆￇﾝￋￊￍﾞﾟﾇﾓﾅﾇﾩ\uFFC9ﾱﾹﾷￏﾔﾚﾦﾺﾳﾵﾔￋﾗﾹﾇﾈￂￂﾟﾵﾖﾓￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￍ\uFFD1ￎￊ\uFFD1ￎ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￇￌﾞ\uFFC8ﾝￆￎￌﾚￇￊﾛﾙￌￋￇﾟﾹﾩￊﾎﾞﾈﾐﾞﾌￋﾩﾱﾰﾜﾗﾯﾝￏￆￇﾵﾾￂￂﾟﾵﾖﾓﾹﾐﾍﾒﾞﾋﾋﾚﾍￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￎ\uFFD1ￏ\uFFD1ￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌ\uFFC8ﾙￋￍￆￌￏￌￆￇﾝￋￊￍﾞﾟﾌﾉﾴﾍﾧﾱﾑﾐﾵﾉￇﾔￏﾮﾴﾘﾕￋﾑﾕﾅﾮￂￂﾟﾲﾖﾜﾍﾐﾌﾐﾙﾋ\uFFD1ﾾﾌﾏﾱﾚﾋ\uFFD1ﾬﾖﾘﾑﾞﾓﾭ\uFFD1ﾼﾐﾍﾚￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￍ\uFFD1ￋ\uFFD1ￎ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾳﾜﾬﾨﾭﾈﾭﾐﾝﾎﾞﾱﾮﾅﾘﾚￆﾔￔﾓﾲﾈￂￂﾟﾲﾖﾜﾍﾐﾌﾐﾙﾋ\uFFD1ﾾﾌﾏﾱﾚﾋ\uFFD1ﾬﾖﾘﾑﾞﾓﾭ\uFFD1ﾬﾆﾌﾋﾚﾒﾨﾚﾝￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￍ\uFFD1ￋ\uFFD1ￎ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾈﾵﾨﾘﾩﾦﾧﾜﾇￋﾽﾨￋￏﾝﾐￌﾷﾸﾾﾆﾾￂￂﾟﾲﾖﾜﾍﾐﾌﾐﾙﾋ\uFFD1ﾰﾈﾖﾑￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￌ\uFFD1ￏ\uFFD1ￎ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾚﾩﾵￋﾾﾲﾪﾑﾮﾈﾯﾏﾸﾍﾪￋﾞﾳﾙￍￔﾮￂￂﾟﾲﾖﾜﾍﾐﾌﾐﾙﾋ\uFFD1ﾰﾈﾖﾑ\uFFD1ﾬﾚﾜﾊﾍﾖﾋﾆￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￌ\uFFD1ￏ\uFFD1ￎ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾫﾆﾛﾭﾛﾨﾰﾫﾧﾑￎﾌﾎﾑﾓￌﾷﾹﾺﾙￔﾮￂￂﾟﾲﾆﾬﾎﾓ\uFFD1ﾻﾞﾋﾞￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂ\uFFC9\uFFD1ￆ\uFFD1ￎￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂﾜￊ\uFFC9ￇ\uFFC8ﾙﾜￇￇￆ\uFFC9ￆﾜￋￋﾛﾟ\uFFD0ﾘﾸﾧﾻﾏﾎﾲﾲﾺﾳ\uFFC9ﾫﾪﾫﾸﾲﾷﾛﾨﾕﾈￂￂﾟﾱﾚﾈﾋﾐﾑﾌﾐﾙﾋ\uFFD1ﾵﾌﾐﾑￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￎￍ\uFFD1ￏ\uFFD1ￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￏﾞﾛￋﾙﾚ\uFFC9ﾝￍﾞ\uFFC9ﾞﾚﾚﾛﾟﾇﾝﾛￊﾮﾭￔﾮﾑﾹﾒﾴﾑﾎﾶﾪﾘﾴﾦﾹﾫﾾￂￂﾟﾰﾈﾖﾑￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￎ\uFFD1ￏ\uFFD1ￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂﾙￏﾚﾝﾛￎￍﾙﾛￊﾚￊￊﾜﾜￊﾟﾙ\uFFC9ﾞﾥￋﾜﾽﾕﾹ\uFFC9ﾬﾉﾘￇﾓￏﾽﾈﾾￍﾖﾾￂￂﾟﾬﾖﾘﾖﾓￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￋ\uFFD1\uFFC8\uFFD1ￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￍﾛￏ\uFFC9ﾜￌￋￆￋￌￋￎﾜￇﾞﾝﾟﾨ\uFFC8ﾽﾚﾙￎﾅﾕﾔﾻ\uFFC8ﾨￇﾗ\uFFD0ﾚﾌﾋﾨﾬﾔﾈￂￂﾟﾬﾆﾌﾋﾚﾒ\uFFD1ﾱﾚﾋ\uFFD1ﾷﾋﾋﾏ\uFFD1ﾹﾐﾍﾒﾞﾋﾋﾖﾑﾘￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￊ\uFFD1ￍ\uFFD1ￌ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾽﾫ\uFFD0ﾖﾷﾧﾝﾺﾱﾩﾷﾽﾈﾹﾲﾉﾋﾼﾨﾹﾆﾘￂￂﾟﾬﾆﾌﾋﾚﾒ\uFFD1ﾨﾚﾝ\uFFD1ﾼﾐﾍﾌￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￊ\uFFD1ￍ\uFFD1ￌ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾗﾝﾬﾽﾻﾺￊￋﾰﾩￋￆﾆﾐﾌﾩﾾﾑﾍﾧﾰﾈￂￂﾟﾬﾆﾌﾋﾚﾒ\uFFD1ﾨﾚﾝ\uFFD1ﾷﾋﾋﾏ\uFFD1ﾼﾐﾍﾌￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￊ\uFFD1ￍ\uFFD1ￌ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾓ\uFFC9ﾷￊﾻﾖﾑﾯﾉﾝﾔﾒﾪﾚﾙﾈﾳￆﾮﾳﾲﾾￂￂﾟﾬﾆﾌﾋﾚﾒ\uFFD1ﾨﾚﾝ\uFFD1ﾷﾋﾋﾏￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￊ\uFFD1ￍ\uFFD1ￌ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾜￊￋﾇﾉﾺﾅﾯﾇￋﾫﾋﾷￇﾮﾯￆￍￆﾒﾬﾈￂￂﾟﾬﾆﾌﾋﾚﾒ\uFFD1ﾨﾚﾝ\uFFD1ﾷﾋﾋﾏ\uFFD1ﾨﾚﾝﾷﾐﾌﾋￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￊ\uFFD1ￍ\uFFD1ￌ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￎﾝﾙￌￇￊ\uFFC9ﾞﾛￌ\uFFC9ￋﾚￌￊﾟﾖﾶￍￊﾵﾹﾨﾳﾺￎﾺﾷￔﾧￋﾞￊﾉﾮﾚﾳﾈￂￂﾟﾺﾇﾜﾚﾓﾻﾞﾋﾞﾭﾚﾞﾛﾚﾍￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￌ\uFFD1ￎ\uFFD1ￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￆￌￊￎ\uFFC8ﾛﾝﾚ\uFFC9ﾞￋￏￎￍﾙﾞﾟﾋﾶﾫￏﾧﾚￆﾈￇﾥﾫﾱﾸￆﾋﾱￌﾮﾥﾉﾫﾾￂￂ";
            char[] acData = BL.G(foResourceData);
            // The ~ operator is its own inverse, so flipping each selected character again
            // restores the stored table text.
            for (int i = IA.G(6680); i < acData.Length; i += IA.G(6684))
            {
                acData[i] = (char)~acData[i];
            }
            foResourceData = KU.G(acData);
            char[] acSeparators = RY.G(IA.G(6688));
            acSeparators[IA.G(6692)] = (char)IA.G(6696);
            string[] adEmbeddedResourceData = IB.G(foResourceData, acSeparators);
            // A null or too-short table skips all extraction, but the resolve handler below is
            // still registered.
            if (adEmbeddedResourceData != null && adEmbeddedResourceData.Length >= IA.G(6700))
            {
                for (int i = IA.G(6704); i < adEmbeddedResourceData.Length; i += IA.G(6768))
                {
                    // Entries carrying the marker in this field are written beside the program at
                    // startup. All others are only recorded by name for loading on request.
                    if (OD.G(adEmbeddedResourceData[i + IA.G(6708)], JA.G(8760)))
                    {
                        // A failure on one entry is swallowed so the remaining entries are still
                        // processed.
                        try
                        {
                            int aiDataLength = RL.G(adEmbeddedResourceData[i + IA.G(6712)], (char)IA.G(6716), IA.G(6720));
                            // The checksum field is parsed from part of the entry text. The slice
                            // length comes from the data-length field parsed just above.
                            int aiChecksumValue = IL.G(WF.G(adEmbeddedResourceData[i + IA.G(6724)], IA.G(6728), aiDataLength - IA.G(6732)), AL.G());
                            Assembly foCurrentAssembly = BD.G();
                            string fsFile = TD.G(GL.G(JL.G(foCurrentAssembly)), adEmbeddedResourceData[i]);
                            // The file is rewritten only when it is missing or its checksum
                            // differs from the recorded value, so unchanged files are left in
                            // place.
                            if (!KD.G(fsFile) || ZD.G(ND.G(fsFile)) != aiChecksumValue)
                            {
                                string[] fsResourceNames = DD.G(foCurrentAssembly);
                                for (int j = IA.G(6736); j < fsResourceNames.Length; j += IA.G(6760))
                                {
                                    string fsResourceName = fsResourceNames[j];
                                    if (WR.G(fsResourceName, adEmbeddedResourceData[i + IA.G(6740)]))
                                    {
                                        Stream foResourceStream = XD.G(foCurrentAssembly, fsResourceName);
                                        byte[] foData = GA.G((long)IA.G(6744), foResourceStream);
                                        // The finally block closes the file and the resource stream
                                        // even when the write throws.
                                        FileStream foFileStream = CD.G(fsFile, (FileMode)IA.G(6748), (FileAccess)IA.G(6752));
                                        try
                                        {
                                            EQ.G(foFileStream, foData, IA.G(6756), foData.Length);
                                        }
                                        finally
                                        {
                                            if (foFileStream != null)
                                                UP.G(foFileStream);
                                            ED.G(foResourceStream);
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
                        YD.G(resourceNames, adEmbeddedResourceData[i], adEmbeddedResourceData[i + IA.G(6764)]);
                }
            }
            // The handler is registered after the name table is filled, so every resolve request
            // sees the complete table.
            WD.G(VD.G(), new ResolveEventHandler(OnAssemblyResolve));
        }
        static string WriteTemporaryFile(byte[] foData, string bsDirectoryName, string bsFileName, string bsExtension)
        {
            bsDirectoryName = TD.G(UL.G(), bsDirectoryName);
            string fsFile = TD.G(bsDirectoryName, OR.G(bsFileName, bsExtension));
            // An existing temporary file is reused only when its size equals the data length.
            // Otherwise the directory is created and the file rewritten.
            if (!KD.G(fsFile) || foData.Length != ZD.G(ND.G(fsFile)))
            {
                PL.G(bsDirectoryName);
                FileStream fooftf = CD.G(fsFile, (FileMode)IA.G(6772), (FileAccess)IA.G(6776));
                try
                {
                    EQ.G(fooftf, foData, IA.G(6780), foData.Length);
                }
                finally
                {
                    ED.G(fooftf);
                }
            }
            return fsFile;
        }
        /// <summary>
        /// Both names are split into parts. The match succeeds only if every part of the first name
        /// equals some part of the second, using the given comparison, and any exception returns
        /// the catch result.
        /// </summary>
        static bool NamesMatch(string bsFile, string bsPath)
        {
            try
            {
                char[] acFileSeparators = RY.G(IA.G(6784));
                acFileSeparators[IA.G(6788)] = (char)IA.G(6792);
                string[] adFile = IB.G(bsFile, acFileSeparators);
                char[] acPathSeparators = RY.G(IA.G(6796));
                acPathSeparators[IA.G(6800)] = (char)IA.G(6804);
                string[] adPath = IB.G(bsPath, acPathSeparators);
                // Each part is normalized before comparison so both sides are compared in the same
                // form.
                for (int i = IA.G(6808); i < adFile.Length; i += IA.G(6812))
                    adFile[i] = SL.G(adFile[i]);
                for (int i = IA.G(6816); i < adPath.Length; i += IA.G(6820))
                    adPath[i] = SL.G(adPath[i]);
                for (int k = IA.G(6824); k < adFile.Length; k += IA.G(6852))
                {
                    string asFile = adFile[k];
                    bool fbValid = IA.G(6828) != 0;
                    for (int i = IA.G(6832); i < adPath.Length; i += IA.G(6844))
                    {
                        if (HL.G(asFile, adPath[i], (StringComparison)IA.G(6836)))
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
        static Assembly OnAssemblyResolve(object foSender, ResolveEventArgs afeta)
        {
            // The loaded-assembly table also serves as the lock object. It is released in the
            // finally block, so one resolve runs at a time and a throwing load cannot leave it
            // held.
            Hashtable foLock = loadedAssemblies;
            OQ.G(foLock);
            try
            {
                Assembly foAssembly = WC.G;
                string fsSimpleAssemblyName = QD.G(afeta);
                string fsResourceName = String.Empty;
                IEnumerator foAssemblyNames = XL.G(OL.G(resourceNames));
                try
                {
                    while (LF.G(foAssemblyNames))
                    {
                        string fsAssemblyName = (string)FL.G(foAssemblyNames);
                        if (NamesMatch(fsSimpleAssemblyName, fsAssemblyName))
                        {
                            // A library already loaded for this name is returned as is, so the
                            // same bytes are never loaded twice.
                            foAssembly = ML.G(loadedAssemblies, fsSimpleAssemblyName) as Assembly;
                            if (foAssembly != null)
                                return foAssembly;
                            fsResourceName = ML.G(resourceNames, fsAssemblyName) as string;
                            break;
                        }
                    }
                }
                finally
                {
                    IDisposable foDisposable = foAssemblyNames as IDisposable;
                    if (foDisposable != null)
                        UP.G(foDisposable);
                }
                // An empty resource name means no registered name matched the request, so the
                // resolver declines and other handlers or the default probing decide.
                if (AB.G(fsResourceName) == 0)
                    return WC.G;
                Assembly foCurrentAssembly = BD.G();
                string[] fsResourceNames = DD.G(foCurrentAssembly);
                for (int i = IA.G(6864); i < fsResourceNames.Length; i += IA.G(6896))
                {
                    string fsResourceName_ = fsResourceNames[i];
                    if (WR.G(fsResourceName_, fsResourceName))
                    {
                        Stream foCompressedDataStream = XD.G(foCurrentAssembly, fsResourceName_);
                        byte[] foCompressedData = GA.G((long)IA.G(6868), foCompressedDataStream);
                        ED.G(foCompressedDataStream);
                        byte[] foSymbols = SC.G;
                        // A missing or unreadable symbols resource is not an error. The symbols
                        // stay as they were and loading goes on.
                        try
                        {
                            // The symbols resource name is the library's resource name plus a
                            // fixed suffix. The extended name is also passed on as the directory
                            // name for the temporary-file fallback.
                            fsResourceName = OR.G(fsResourceName, JA.G(8763));
                            string[] fsResourceNames_ = DD.G(foCurrentAssembly);
                            for (int j = IA.G(6872); j < fsResourceNames_.Length; j += IA.G(6880))
                            {
                                string fsResourceName__ = fsResourceNames_[j];
                                if (WR.G(fsResourceName__, fsResourceName))
                                {
                                    Stream foCompressedSymbolStream = XD.G(foCurrentAssembly, fsResourceName__);
                                    foSymbols = GA.G((long)IA.G(6876), foCompressedSymbolStream);
                                    ED.G(foCompressedSymbolStream);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // Only FileLoadException and BadImageFormatException switch to the
                        // temporary-file path. Any other exception from the in-memory load leaves
                        // this method without caching anything.
                        bool fbRetry = IA.G(6884) != 0;
                        try
                        {
                            // With no symbols resource the bytes are loaded alone. If loading with
                            // symbols throws, the load is repeated without them, so symbols can
                            // never block the library itself.
                            if (foSymbols == null)
                                foAssembly = FD.G(foCompressedData);
                            else
                            {
                                try
                                {
                                    foAssembly = VL.G(foCompressedData, foSymbols);
                                }
                                catch (Exception)
                                {
                                    foAssembly = FD.G(foCompressedData);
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
                        // The bytes are written to a file under the temporary area and loaded from
                        // that path. The same retrying case therefore reuses the file on later
                        // runs.
                        if (fbRetry)
                        {
                            string fsFileName = GetSimpleName(fsSimpleAssemblyName);
                            string fsAssemblyPath = WriteTemporaryFile(foCompressedData, fsResourceName, fsFileName, JA.G(8766));
                            if (foSymbols != null)
                            {
                                string fsSymbolsPath = WriteTemporaryFile(foSymbols, fsResourceName, fsFileName, JA.G(8775));
                            }
                            foAssembly = WL.G(fsAssemblyPath);
                        }
                        // The result is stored under the requested simple name before it is
                        // returned, including a null result from a failed load.
                        YD.G(loadedAssemblies, fsSimpleAssemblyName, foAssembly);
                        return foAssembly;
                    }
                }
                return WC.G;
            }
            finally
            {
                XQ.G(foLock);
            }
        }
        /// <summary>
        /// The name is cut at the first occurrence of a separator character. Without one, the name
        /// is returned unchanged.
        /// </summary>
        static string GetSimpleName(string bsAssemblyName)
        {
            int fiIndex = VF.G(bsAssemblyName, (char)IA.G(6900));
            if (fiIndex >= IA.G(6904))
                bsAssemblyName = WF.G(bsAssemblyName, IA.G(6908), fiIndex);
            return bsAssemblyName;
        }
    }
}
