/*
 * Keeps one process-wide registry of loaded libraries, with managed assemblies and native modules
 * each cached by full path. TryCreateLoader wraps the cached entry in a LibLoader or
 * UnmanagedLibLoader. Creating the instance scans the application folder for DLLs once and hooks
 * AssemblyResolve, so missing dependencies are looked up there by file name. Dispose frees the
 * native modules only.
 */
using NORSAVEX.Model;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;

namespace NORSAVEX.Utility
{
    public class LibraryManager : IDisposable
    {
        public static LibraryManager Current
        {
            get { return Instance; }
        }
        /// <summary>
        /// Created during type initialization, no later than the first read of Current; that is
        /// when the folder scan and the resolve hook happen.
        /// </summary>
        private static readonly LibraryManager Instance = new LibraryManager();
        private readonly ConcurrentDictionary<string, Assembly> _assemblyDic = new ConcurrentDictionary<string, Assembly>();

        private readonly ConcurrentDictionary<string, UnmanagedLibEntity> _unmanagedLibDic = new ConcurrentDictionary<string, UnmanagedLibEntity>();
        /// <summary>
        /// A snapshot of every .dll under the base directory and all its subfolders, taken once.
        /// DLLs added later are not found by OnAssemblyResolve.
        /// </summary>
        private string[] _referenceFiles;

        /// <summary>
        ///    表示 private ctor
        /// </summary>
        private LibraryManager()
        {
            InitCSharp();
        }

        private void InitCSharp()
        {
            //初始化加载库 
            _referenceFiles = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll", SearchOption.AllDirectories);
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // e.g. "System.application, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"
            var name = new AssemblyName(args.Name).Name + ".dll";
            // 2. 在程序目录里找这个 DLL 
            var file = _referenceFiles.FirstOrDefault(x => Path.GetFileName(x) == name);
            if (file != null)
                return Assembly.LoadFrom(file);
            // 3. 实在找不到 → 返回 null，由运行时继续查找或报告
            return null;
        }

        /// <summary>
        /// These attributes let the catch below receive corrupted-state exceptions raised while
        /// loading native code; .NET Framework otherwise does not deliver those to managed catch
        /// blocks.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        private bool LoadUnmanagedLibrary(string path,out UnmanagedLibEntity libEntity, out Exception exception)
        {
            var res = false;
            libEntity = null;
            exception = null;
            try
            {
                // The check and the add are separate steps, so two threads can both load the same
                // path; the TryAdd below decides which entry is kept.
                if (!_unmanagedLibDic.ContainsKey(path))
                {
                    IntPtr hModule =  UnmanagedLibHelper.LoadLibrary(path);
                    if (hModule != IntPtr.Zero)
                    {
                        UnmanagedLibEntity library = new UnmanagedLibEntity(hModule, path);
                      if( _unmanagedLibDic.TryAdd(path, library))
                        {
                            libEntity = library;
                            res = true;
                        }
                        else
                        {
                            // Another thread stored its entry first, so this duplicate is released
                            // and the stored entry is handed out, keeping one handle per path.
                            library.Dispose();
                            libEntity = _unmanagedLibDic[path];
                            res = true;
                        }
                    }
                    else
                    {
                        // Returns false with exception still null, so the caller gets a failure
                        // with no exception attached.
                        LoggerHost.Current.Logger.Error($"Fail to LoadLibrary, error code: {Marshal.GetLastWin32Error()}, path:{path}");

                    }
                }
                else
                {
                    libEntity = _unmanagedLibDic[path];
                    res = true;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            return res;
        }
        private bool LoadLibrary(string path, out Assembly assembly, out Exception exception)
        {
            var res = false;
            assembly = null;
            exception = null;
            try
            {
                // If two threads load one path at once, TryAdd keeps the first Assembly, and the
                // second call returns the one its own LoadFrom produced.
                if (!_assemblyDic.ContainsKey(path))
                {
                    assembly = Assembly.LoadFrom(path);
                    if (assembly != null)
                    {
                        _assemblyDic.TryAdd(path, assembly);
                        res = true;
                    }
                    else
                    {
                        LoggerHost.Current.Logger.Error("Fail to LoadLibrary");
                    }
                }
                else
                {
                    assembly = _assemblyDic[path];
                    res = true;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            return res;
        }

        /// <summary>
        /// The overload is chosen by the type of the loader variable. If the path cannot be
        /// resolved, exception stays null; if loading fails, it carries what LoadUnmanagedLibrary
        /// caught.
        /// </summary>
        public bool TryCreateLoader(string relativepath, out UnmanagedLibLoader loader, out Exception exception)
        {
            exception = null;
            if (AssemblyExtension.TryGetFullPath(relativepath, out var fullPath) && LoadUnmanagedLibrary(fullPath, out UnmanagedLibEntity library,out  exception))
            {
                loader = new UnmanagedLibLoader(library);
                return true;
            }
            else
            {
                loader = null;
                return false;
            }

        }

        /// <summary>
        /// Managed counterpart of the loader above; it wraps the cached Assembly in a LibLoader.
        /// </summary>
        public bool TryCreateLoader(string relativepath, out LibLoader loader, out Exception exception)
        {
            exception = null;
            if (AssemblyExtension.TryGetFullPath(relativepath, out var fullPath) && LoadLibrary(fullPath, out Assembly assembly,out  exception))
            {
                loader = new LibLoader(assembly);
                return true;
            }
            else
            {
                loader = null;
                return false;
            }
            
        }

        /// <summary>
        /// Releases only the native modules. Loaded assemblies stay in the AppDomain and in their
        /// cache, and the resolve hook stays attached. After the clear, a later TryCreateLoader
        /// loads the native library again.
        /// </summary>
        public void Dispose()
        {
            foreach (var item in _unmanagedLibDic.Values)
            {
                item.Dispose();
            }
            _unmanagedLibDic.Clear();
        }
    }
}
