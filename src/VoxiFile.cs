/*
 * Copies a VOXI document to a new name together with its companion .xml file and its .data folder,
 * then edits the copy and opens it. SaveAs gets the destination from a save dialog, and
 * SaveAsNonInteractive reads every parameter from the VOXI_SAVE_AS settings. Both paths go through
 * VoxiDocSaveAs. That method copies the files first with DoDeepCopy, then loads the copied
 * document from the destination. It gives the copy a new id, points voxel storage paths at the new
 * data folder, drops results or adds a stylesheet if asked, saves it, and loads it. DoDeepCopy
 * must run before the XML edits because it sets destDataFolder, which UpdateConstraintVoxelPath
 * reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;

using Ixritra.GX.Controls.Helpers;
using Ixritra.GX.DocUtilities;
using Ixritra.Desktop.GXNet;
using Ixritra.GX;
using GeoEngine.Core.GXNet;

namespace Ixritra.GX.Voxi
{
    [Translation("core", "GX/Voxi")]
    public class VoxiFile : TranslateCGXNETCore, IDisposable
    {
        #region Constructors
        public VoxiFile(int i) : base((IntPtr)i) { }
        #endregion
        /// <summary>
        /// The interactive SaveAs never changes these flags, so it keeps results, overwrites files
        /// and copies subfolders.
        /// </summary>
        private bool isResultsNodeRequired = true;
        private bool isFileOverWritten = true;
        private bool isDeepCopyRequired = true;

        private XDocument voxiDocument;
        /// <summary>
        /// Set by DoDeepCopy and read by UpdateConstraintVoxelPath, so it only holds the right
        /// folder after the copy has run.
        /// </summary>
        private string destDataFolder;
        private string sourceFolder;
        /// <summary>
        /// Only SaveAsNonInteractive sets this; when it is null or empty no stylesheet instruction
        /// is added.
        /// </summary>
        private string xsltFilename;

        [GeoEngine.Core.GXNet.CGXAttribute("")] // Save VOXI As.
        public void SaveAs()
        {
            CEDOC doc = null;
            string docPath = "";
            string destPath = "";
            string initDir = "";

            string defaultPath = "";

            // A save dialog is needed, so a non-interactive run is aborted.
            if (CSYS.iInteractive() == 0)
                CSYS.Abort(_("This GX must be run interactively"));

            try
            {
                doc = CEDOC.CurrentIfExists(2);

                CSYS.IGetDirectory(2, ref initDir);
                // For example, an initDir of "proj" gives "proj" + separator + "voxi" + separator
                // as the dialog's starting path.
                defaultPath = Path.Combine(initDir, string.Format("voxi{0}", Path.DirectorySeparatorChar));

                if (PathUI.bFileSave(
                    null,
                    _("Save VOXI As..."),
                    FileFilters.voxi,
                    defaultPath,
                    ref destPath,
                    true))
                {

                    // Get full current path
                    doc.IGetName(ref docPath);
                    // Both paths are made absolute so the same-file check in VoxiDocSaveAs also
                    // catches a relative name for the open document.
                    docPath = Path.GetFullPath(docPath);
                    destPath = Path.GetFullPath(destPath);

                    VoxiDocSaveAs(docPath, destPath);
                }
            }
            catch (Exception x)
            {
                if (x.Message.Length > 0)  // Exception with empty message should be ignored.
                    CSYS.Abort(x.Message);
            }
            finally
            {
                if (doc != null) doc.Dispose();
            }
        }

        [GeoEngine.Core.GXNet.CGXAttribute("")]
        public void SaveAsNonInteractive()
        {
            string sourceFilename = "";
            string destFilename = "";
            xsltFilename = "";

            CSYS.GtString("VOXI_SAVE_AS", "SOURCE_FILENAME", ref sourceFilename);
            CSYS.GtString("VOXI_SAVE_AS", "DEST_FILENAME", ref destFilename);
            CSYS.GtString("VOXI_SAVE_AS", "XSLT_FILENAME", ref xsltFilename);
            isResultsNodeRequired = CSYS.iGetInt("VOXI_SAVE_AS", "KEEP_RESULTS") == 1;
            isFileOverWritten = CSYS.iGetInt("VOXI_SAVE_AS", "OVERWRITE") == 1;
            isDeepCopyRequired = CSYS.iGetInt("VOXI_SAVE_AS", "DEEP_COPY") == 1;

            VoxiDocSaveAs(sourceFilename, destFilename);
        }

        private void VoxiDocSaveAs(string sourceFilename, string destFilename)
        {
            // The comparison ignores case; saving onto the source itself does nothing. Without
            // this, DoDeepCopy would delete the source's own .data folder before copying from it.
            if(String.Compare(sourceFilename, destFilename, true) == 0)
                return;

            CSYS.Progress(1);
            CSYS.ProgName("Saving...", 2);

            // A false result means the user stopped the copy; copy errors are rethrown instead and
            // reach the caller's handler.
            if (!DoDeepCopy(sourceFilename, destFilename))
            {
                // If deep copy was cancelled, delete from file system.
                DeleteIfExists(destFilename); // Delete file
                DeleteIfExists(String.Format("{0}.xml", destFilename)); // Delete file
                DeleteDirIfExists(String.Format("{0}.data", destFilename)); // Delete directory
                CSYS.Progress(0);
                return;
            }

            // The copy just written at the destination is loaded, so every edit below changes the
            // copy and never the source.
            LoadVoxiDocument(destFilename);
            // A fresh GUID keeps the copy from sharing the source's document id.
            UpdateDocumentGuid();
            UpdateAllPaths();

            if (!isResultsNodeRequired)
                RemoveResultsNode();

            if (!string.IsNullOrEmpty(xsltFilename))
                AddStyleSheetNode();

            SaveDocument(destFilename);

            CSYS.Progress(0);

            // Set new open file to the saved file.
            CEDOC.Load(destFilename, 2);

        }

        private void DeleteIfExists(string path)
        {
            // Delete if exists.
            if (File.Exists(path))
                File.Delete(path);
        }

        private void DeleteDirIfExists(string path)
        {
            // Delete if exists.
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }

        void LoadVoxiDocument(string srcFilePath)
        {
            voxiDocument = XDocument.Load(srcFilePath);
        }

        void SaveDocument(string strNewFile)
        {
            voxiDocument.Save(strNewFile);
        }

        void AddStyleSheetNode()
        {
            // For example, an xsltFilename of "a.xslt" gives "type='text/xsl' href='a.xslt'".
            // AddFirst puts the instruction before the root element.
            string data = string.Format(_n("type='text/xsl' href='{0}'"), xsltFilename);
            voxiDocument.AddFirst(new XProcessingInstruction(
               _n("xml-stylesheet"),
               data
            ));
        }

        void UpdateDocumentGuid()
        {
            // Only the first namespaced voxi element is used. If there is no such element or it
            // has no id attribute, the document is left as it is.
            var documentNode = voxiDocument.Descendants("{http://ixritra.com/schema/vid/voxelInversionDocument.xsd}voxi").FirstOrDefault();
            if (documentNode != null)
            {
                var guidAttribute = documentNode.Attribute(XName.Get(_n("id")));
                if (guidAttribute != null)
                {
                    guidAttribute.Value = Guid.NewGuid().ToString();
                }
            }
        }

        void UpdateAllPaths()
        {
            UpdateConstraintVoxelPath();
        }

        void RemoveResultsNode()
        {
            // Removes every executions element in the document, wherever it is nested.
            var executionNodes = voxiDocument.Descendants("{http://ixritra.com/schema/vid/voxelInversionDocument.xsd}executions");
            executionNodes.Remove();
        }

        void UpdateConstraintVoxelPath()
        {
            var voxelNodes = voxiDocument.Descendants("{http://ixritra.com/schema/vid/voxelInversionDocument.xsd}voxel");

            foreach (var n in voxelNodes)
            {
                var storageNameAttrib = n.Attribute(XName.Get("storage_name"));
                if (storageNameAttrib != null)
                {
                    // Only the file name is kept. For example, a storage_name of "old.data/sub/m1"
                    // becomes destDataFolder + separator + "m1", so any subfolder part is dropped.
                    string strFileName = System.IO.Path.GetFileName(storageNameAttrib.Value);
                    storageNameAttrib.Value = destDataFolder + System.IO.Path.DirectorySeparatorChar + strFileName;
                }
            }
        }
                
        /// <summary>
        /// Any existing destination .data folder is deleted first, so its old contents never mix
        /// with the copy. A folder that fails to be created is only traced and the loop moves on; a
        /// file that fails to copy is traced and ends the copy with its error. The main file is
        /// copied last, and only if the user did not stop the copy.
        /// </summary>
        public bool DoDeepCopy(string sourceFileName, string destFileName)
        {
            string strDataDirPath = string.Format("{0}.data", sourceFileName);
            DirectoryInfo diSource = new DirectoryInfo(strDataDirPath);
            // diSource.Parent only needs the path to be valid; the .data folder itself does not
            // have to exist for this line.
            sourceFolder = diSource.Parent.FullName;

            // Create destination directory. Delete if exists.
            string datapathdest = string.Format("{0}.data", destFileName);
            // The old destination folder is removed recursively so no stale files from it stay
            // next to the new copy.
            if (Directory.Exists(datapathdest))
                Directory.Delete(datapathdest, true);

            Directory.CreateDirectory(datapathdest);

            // Set instance variables for destination of tags
            destDataFolder = datapathdest;

            // Copy the companion XML file
            string sourceXmlPath = string.Format(_n("{0}.xml"), sourceFileName);
            string destXmlPath = string.Format(_n("{0}.xml"), destFileName);
            if (File.Exists(sourceXmlPath))
                File.Copy(sourceXmlPath, destXmlPath, true);

            List<CopyFile> files = new List<CopyFile>();
            // The list puts each directory entry before its contents, so folders exist before
            // files are copied into them.
            CreateFileListDirectory(strDataDirPath, datapathdest, ref files);

            // The progress total counts directory entries as well as files; a directory that
            // already exists is skipped without moving i.
            int iCount = files.Count;
            int i = 0;
            string strProgName = _("Copying ");
            CSYS.ProgName(strProgName, 1);

            foreach (CopyFile file in files)
            {
                if (file.Source == null) // Is a directory
                {
                    if (!Directory.Exists(file.Destination))
                    {
                        try
                        {
                            Directory.CreateDirectory(file.Destination);

                            CSYS.ProgUpdateL(i++, iCount);
                        }
                        catch (Exception e)
                        {
                            Trace.TraceInformation(_n("VOXI save as error: {0}"), e.Message);
                        }
                    }
                }
                else
                {
                    try
                    {
                        CSYS.ProgName(strProgName + Path.GetFileName(file.Source), 0);
                        CSYS.ProgUpdateL(i++, iCount);

					    // With isFileOverWritten false, an existing destination file makes
					    // File.Copy throw, and the catch below rethrows that error.
					    System.IO.File.Copy(file.Source, file.Destination, isFileOverWritten);
					    // The stop check runs after each file is copied, so stopping leaves a
					    // partial copy that VoxiDocSaveAs then deletes.
					    if (CSYS.iCheckStop() == 1) return false;
                    }
                    catch (Exception e)
                    {
                        Trace.TraceInformation(_n("VOXI save as error: {0}"), e.Message);
                        throw;
                    }
                }
            }


            // All files copied, copy the XML document.
            CSYS.ProgName(strProgName + Path.GetFileName(sourceFileName), 2);
            // The main document is copied only after every data file, so a stopped copy never
            // leaves a main file that refers to missing data.
            File.Copy(sourceFileName, destFileName, true);
            return true;
        }


        private void CreateFileListDirectory(
            string sourceDir,
            string dstDir,
            ref List<CopyFile> files
        )
        {
            // A trailing separator is added so that plain concatenation below builds valid paths;
            // for example, "x.data" becomes "x.data" plus the separator.
            if (dstDir[dstDir.Length - 1] != Path.DirectorySeparatorChar)
            {
                dstDir += Path.DirectorySeparatorChar;
            }

            // A null Source marks a directory entry for the loop in DoDeepCopy.
            files.Add(new CopyFile() { Source = null, Destination = dstDir });

            String[] fileEntries;

            // Without a deep copy only top-level files are listed, so subfolders are neither
            // recursed nor created.
            if (!isDeepCopyRequired)
            {
                fileEntries = Directory.GetFiles(sourceDir);
            }
            else
            {
                fileEntries = Directory.GetFileSystemEntries(sourceDir);
            }

            foreach (string s in fileEntries)
            {
                if (Directory.Exists(s))
                {
                    // Each subfolder is listed into a matching destination subfolder, and the
                    // recursion adds that subfolder's own directory entry first.
                    CreateFileListDirectory(s, dstDir + Path.GetFileName(s), ref files);
                    Trace.TraceInformation(_n("Recursive Dir"));
                }
                else
                {
                    files.Add(new CopyFile() { Source = s, Destination = dstDir + Path.GetFileName(s) });
                    Trace.TraceInformation("{0}->{1} ", s, dstDir + Path.GetFileName(s));
                }
            }
        }

    }
}
