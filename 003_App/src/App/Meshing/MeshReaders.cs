/*
 * Provides two g4 mesh format readers that open a named file read-only, allowing other readers,
 * and then pass the stream to their stream overload. Any exception thrown while opening or parsing
 * inside that try becomes a FileAccessError result; its message joins table text, the path and the
 * exception message. StreamMeshReader parses through a MeshReader, and BinaryMeshReader parses
 * through a GltfMeshReader. SupportedExtensions returns a new list on every call.
 */
using System;
using System.Collections.Generic;
using g4;
using Annotations;
using App.Text;

namespace App.Meshing
{
    public class MeshReaders
    {
        public class StreamMeshReader : g4.MeshFormatReader
        {
            public List<string> SupportedExtensions
            {
                get
                {
                    return new List<string> { StringTable.CachedText63() };
                }
            }

            public g4.IOReadResult ReadFile(string sName, g4.IMeshBuilder cBuildTo, g4.ReadOptions cOptions, g4.ParsingMessagesHandler cResultHandler)
            {
                try
                {
                    using (System.IO.FileStream fs = System.IO.File.Open(sName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        // The using block disposes the file stream once this call returns, so
                        // parsing must finish reading before it returns.
                        return ReadFile(fs, cBuildTo, cOptions, cResultHandler);
                    }
                }
                catch (Exception e)
                {
                    return new IOReadResult(IOCode.FileAccessError, StringTable.CachedText237() + sName + StringTable.CachedText238() + e.Message);
                }
            }

            public g4.IOReadResult ReadFile(System.IO.Stream oInput, g4.IMeshBuilder cBuildTo, g4.ReadOptions cOptions, g4.ParsingMessagesHandler cResultHandler)
            {
                MeshReader obj = new MeshReader();
                // The handler is registered before ReadStream runs, so that messages raised while
                // parsing reach the caller.
                obj.AddMessageHandler(cResultHandler);
                return obj.ReadStream(oInput, cOptions, cBuildTo);
            }
        }

        public class BinaryMeshReader : MeshFormatReader
        {

            public List<string> SupportedExtensions
            {
                get
                {
                    return new List<string> { StringTable.CachedText239(), StringTable.CachedText240() };
                }
            }

            public IOReadResult ReadFile(string sName, IMeshBuilder cBuildTo, ReadOptions cOptions, ParsingMessagesHandler cResultHandler)
            {
                try
                {
                    using (System.IO.FileStream fs = System.IO.File.Open(sName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        return ReadFile(fs, cBuildTo, cOptions, cResultHandler);
                    }
                }
                catch (Exception e)
                {
                    return new IOReadResult(IOCode.FileAccessError, StringTable.CachedText237() + sName + StringTable.CachedText238() + e.Message);
                }
            }

            public IOReadResult ReadFile(System.IO.Stream oInput, IMeshBuilder cBuildTo, ReadOptions cOptions, ParsingMessagesHandler cResultHandler)
            {
                // Rewinding needs a seekable stream. When this overload is called directly, a
                // non-seekable stream throws here and nothing in this method catches it.
                oInput.Seek(0, System.IO.SeekOrigin.Begin);
                GltfMeshReader parser = new GltfMeshReader();
                // The BinaryReader is not disposed here, so oInput stays open and remains owned by
                // the caller.
                return parser.Read(new System.IO.BinaryReader(oInput), cOptions, cBuildTo);
            }

        }
    }
}
