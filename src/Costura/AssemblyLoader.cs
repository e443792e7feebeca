/*
 * Resolves assemblies the runtime cannot find by loading copies embedded as manifest resources in
 * the executing assembly. Attach hooks the current AppDomain's AssemblyResolve event, and every
 * request goes through ResolveAssembly. It first checks a cache of names that failed before, then
 * reuses an assembly that is already loaded with the same simple name and culture. Failing that,
 * it builds a lowercase, culture-prefixed key and looks it up in two static tables filled by the
 * static constructor. Resources whose names end in ".zip" are inflated into memory, and symbols
 * are loaded alongside the assembly when a symbol entry exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.IO.Compression;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Full display names whose lookup found nothing, as passed by the resolve event, so a
        /// request that differs only in version or key token is a separate entry. The concurrent
        /// type lets resolve events raised on different threads add entries.
        /// </summary>
        static readonly ConcurrentDictionary<string, bool> nullCache = new ConcurrentDictionary<string, bool>();
		/// <summary>
		/// Maps a lookup key to a resource name. The key is the lowercased simple name, prefixed
		/// with "culture." for satellite assemblies, e.g.
		/// "de.system.windows.interactivity.resources".
		/// </summary>
		static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
		/// <summary>
		/// Uses the same keys as assemblyNames; only assemblies that ship a symbol resource have an
		/// entry here.
		/// </summary>
		static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();

		/// <summary>
		/// Runs before any member of the class is used, so both tables are full before the first
		/// resolve request arrives.
		/// </summary>
		static AssemblyLoader()
        {
			assemblyNames.Add("de.system.windows.interactivity.resources", "costura.de.system.windows.interactivity.resources.dll.zip");
			assemblyNames.Add("en.system.windows.interactivity.resources", "costura.en.system.windows.interactivity.resources.dll.zip");
			assemblyNames.Add("es.system.windows.interactivity.resources", "costura.es.system.windows.interactivity.resources.dll.zip");
			assemblyNames.Add("fr.system.windows.interactivity.resources", "costura.fr.system.windows.interactivity.resources.dll.zip");
			assemblyNames.Add("it.system.windows.interactivity.resources", "costura.it.system.windows.interactivity.resources.dll.zip");
			assemblyNames.Add("ja.system.windows.interactivity.resources", "costura.ja.system.windows.interactivity.resources.dll.zip");
			assemblyNames.Add("ko.system.windows.interactivity.resources", "costura.ko.system.windows.interactivity.resources.dll.zip");
			assemblyNames.Add("microsoft.visualstudio.settings", "costura.microsoft.visualstudio.settings.dll.zip");
			assemblyNames.Add("system.windows.interactivity", "costura.system.windows.interactivity.dll.zip");
			assemblyNames.Add("pelreria.base.documents", "costura.pelreria.base.documents.dll.zip");
			symbolNames.Add("pelreria.base.documents", "costura.pelreria.base.documents.pdb.zip");
			assemblyNames.Add("pelreria.base.mvvm", "costura.pelreria.base.mvvm.dll.zip");
			symbolNames.Add("pelreria.base.mvvm", "costura.pelreria.base.mvvm.pdb.zip");
			assemblyNames.Add("pelreria.base.ui", "costura.pelreria.base.ui.dll.zip");
			symbolNames.Add("pelreria.base.ui", "costura.pelreria.base.ui.pdb.zip");
			assemblyNames.Add("pelreria.license.activation", "costura.pelreria.license.activation.dll.zip");
			symbolNames.Add("pelreria.license.activation", "costura.pelreria.license.activation.pdb.zip");
			assemblyNames.Add("pelreria.license.core", "costura.pelreria.license.core.dll.zip");
			symbolNames.Add("pelreria.license.core", "costura.pelreria.license.core.pdb.zip");
			assemblyNames.Add("pelreria.visualinstaller.data", "costura.pelreria.visualinstaller.data.dll.zip");
			symbolNames.Add("pelreria.visualinstaller.data", "costura.pelreria.visualinstaller.data.pdb.zip");
			assemblyNames.Add("pelreria.visualinstaller.project", "costura.pelreria.visualinstaller.project.dll.zip");
			symbolNames.Add("pelreria.visualinstaller.project", "costura.pelreria.visualinstaller.project.pdb.zip");
			assemblyNames.Add("pelreria.visualinstaller.updatecheck", "costura.pelreria.visualinstaller.updatecheck.dll.zip");
			symbolNames.Add("pelreria.visualinstaller.updatecheck", "costura.pelreria.visualinstaller.updatecheck.pdb.zip");
			assemblyNames.Add("zh-Hans.system.windows.interactivity.resources", "costura.zh-Hans.system.windows.interactivity.resources.dll.zip");
			assemblyNames.Add("zh-Hant.system.windows.interactivity.resources", "costura.zh-Hant.system.windows.interactivity.resources.dll.zip");
        }

        public static void Attach()
        {
            // Sender is ignored. Returning null from the handler lets the load fail as it would
            // without the hook.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => ResolveAssembly(e.Name);
        }

        /// <summary>
        /// Null and the invariant culture both map to "", so a neutral request matches a neutral
        /// loaded assembly.
        /// </summary>
        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        /// <summary>
        /// Linear scan over loaded assemblies that ignores version and public key, so any loaded
        /// assembly with the same simple name and culture satisfies the request.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var assemblyName = assembly.GetName();

                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
					string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }
            return null;
        }

        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, count);
            }
        }

        /// <summary>
        /// The ".zip" suffix selects DeflateStream, which reads raw deflate data rather than a zip
        /// archive. The whole output is buffered so the caller gets a seekable stream with a known
        /// Length. The resource and deflate streams are disposed here; the returned stream belongs
        /// to the caller.
        /// </summary>
        private static Stream LoadStream(string fullname)
        {
            var current = Assembly.GetExecutingAssembly();
            if (fullname.EndsWith(".zip"))
            {
                using (var stream = current.GetManifestResourceStream(fullname))
                using (var deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);

                    // Rewinds the stream; without this, ReadStream would start at the end and read
                    // nothing.
                    memStream.Position = 0;
                    return memStream;
                }
            }
            return current.GetManifestResourceStream(fullname);
        }
		
		/// <summary>
		/// A missing key returns null, which callers treat as "no such resource".
		/// </summary>
		private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
		{
			string resourceName;
			if (resourceNames.TryGetValue(name, out resourceName))
			{
				return LoadStream(resourceName);
			}
			return null;
		}

        /// <summary>
        /// Sizes the buffer from Length, so the stream must be seekable.
        /// </summary>
        private static byte[] ReadStream(Stream stream)
        {
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

		/// <summary>
		/// Key example: a request for "zh-Hans" satellite "System.Windows.Interactivity.resources"
		/// becomes "zh-Hans.system.windows.interactivity.resources". The culture part keeps its
		/// case, which is why the zh-Hans and zh-Hant entries are mixed-case.
		/// </summary>
		private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
		{
			string name = requestedAssemblyName.Name.ToLowerInvariant();
			if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
			{
				name = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, name);
			}
			byte[] assemblyData;
			// A missing assembly resource ends the lookup with null before any symbols are read.
			using (var assemblyStream = LoadStream(assemblyNames, name))
			{
				if (assemblyStream == null)
				{
					return null;
				}
				assemblyData = ReadStream(assemblyStream);
			}
			// Symbols are optional; when present they are passed to the two-array Assembly.Load
			// overload.
			using (var symbolStream = LoadStream(symbolNames, name))
			{
				if (symbolStream != null)
				{
					return Assembly.Load(assemblyData, ReadStream(symbolStream));
				}
			}
			return Assembly.Load(assemblyData);
		}

		/// <summary>
		/// Only misses from the embedded lookup are cached, and hits are not. A later request for
		/// an assembly loaded here is found by ReadExistingAssembly in the current domain.
		/// </summary>
		public static Assembly ResolveAssembly(string assemblyName)
		{
			if (nullCache.ContainsKey(assemblyName))
			{
				return null;
			}
			// Parses the display name; a malformed string throws here, before anything is cached.
			var name = new AssemblyName(assemblyName);
			Assembly assembly = ReadExistingAssembly(name);
			if (assembly != null)
			{
				return assembly;
			}
			assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
			if (assembly == null)
			{
				// TryAdd does nothing if another thread has already added the same name.
				nullCache.TryAdd(assemblyName, true);
			}
			return assembly;
        }
    }
}
