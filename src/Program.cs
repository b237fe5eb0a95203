/*
 * Console entry point that starts the HTTP API on localhost port 5000 and then keeps the process
 * alive. Before Main runs, its static constructor hooks assembly resolution so that missing
 * ASCOM.* assemblies can be found in the Windows GAC_MSIL folder. A set of names that are
 * currently being resolved stops the handler from re-entering itself for the same assembly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace QuaroTro.Backend
{
    class Program
    {
        // 用户级 GAC 程序集解析器
        private static readonly HashSet<string> _resolvingAssemblies = new HashSet<string>();

        /// <summary>
        /// The static constructor runs before Main, so the handler is in place before any code that
        /// needs ASCOM assemblies is loaded.
        /// </summary>
        static Program()
        {
            // 注册用户级 GAC 路径的程序集解析事件
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        /// <summary>
        /// Returns null for anything it cannot supply, so the runtime continues with its normal
        /// failure or other handlers.
        /// </summary>
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var assemblyName = new AssemblyName(args.Name).Name;

            // 防止递归
            if (_resolvingAssemblies.Contains(assemblyName))
            {
                // A nested request for a name already being resolved returns null instead of
                // recursing.
                return null;
            }

            // 对于 ASCOM 程序集，尝试从用户级 GAC 加载
            if (assemblyName.StartsWith("ASCOM.", StringComparison.OrdinalIgnoreCase))
            {
                // The name stays in the set until the finally block removes it, even when a value
                // is returned early from inside the try.
                _resolvingAssemblies.Add(assemblyName);
                try
                {
                    // 先检查已加载的程序集
                    var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                    // An assembly with the same simple name that is already loaded is reused, so a
                    // second copy is not loaded.
                    foreach (var asm in loadedAssemblies)
                    {
                        if (asm.GetName().Name == assemblyName)
                        {
                            return asm;
                        }
                    }
                    
                    // 尝试从 GAC 路径加载
                    var gacPath = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        "assembly",
                        "GAC_MSIL",
                        assemblyName
                    );

                    if (System.IO.Directory.Exists(gacPath))
                    {
                        var subDirs = System.IO.Directory.GetDirectories(gacPath);
                        if (subDirs.Length > 0)
                        {
                            // The version subfolders are sorted as strings and the last one is
                            // taken, so the folder name that sorts highest is used.
                            Array.Sort(subDirs);
                            var dllPath = System.IO.Path.Combine(subDirs[subDirs.Length - 1], assemblyName + ".dll");
                            if (System.IO.File.Exists(dllPath))
                            {
                                Console.WriteLine($"→ 从 GAC 加载程序集: {dllPath}");
                                // The assembly is loaded from its bytes rather than from a file
                                // path.
                                return Assembly.Load(System.IO.File.ReadAllBytes(dllPath));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"✗ 程序集解析失败 ({assemblyName}): {ex.Message}");
                }
                finally
                {
                    _resolvingAssemblies.Remove(assemblyName);
                }
            }

            return null;
        }

        /// <summary>
        /// Runs until the process is killed. A startup failure prints hints and waits for a key so
        /// the console window stays readable.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("===========================================");
            Console.WriteLine("  QuaroTro 后端服务");
            Console.WriteLine("===========================================");
            Console.WriteLine();

            try
            {
                // 启动 Web API 服务器
                var server = new WebApiServer("http://localhost:5000/");
                server.Start();

                Console.WriteLine("✓ 服务器已启动在 http://localhost:5000/");
                Console.WriteLine("✓ 按 Ctrl+C 退出...");
                Console.WriteLine();

                // 保持程序运行
                while (true)
                {
                    // Request handling runs on pool tasks, so this loop is what keeps Main from
                    // returning and ending the process.
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"✗ 启动失败: {ex.Message}");
                Console.WriteLine("  请确保以管理员权限运行");
                Console.WriteLine();
                Console.WriteLine("按任意键退出...");
                Console.ReadKey();
            }
        }
    }
}
