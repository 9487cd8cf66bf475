/*
 * Enforces a single running copy with a named system-wide mutex, then makes sure the browser
 * runtime folder exists under local application data by unpacking a zip that ships beside the
 * executable. It then starts the local API service in the background and the companion executable
 * in the foreground. Main stays alive until the companion process exits, which ends the whole
 * process.
 */
namespace AutoPlex10
{
    using System; // System 네임스페이스 포함 (필수)
    using System.Diagnostics; // 외부 프로세스(TenPlay.exe 실행)를 위한 네임스페이스 추가
    using System.IO;
    using System.IO.Compression;
    using System.Net.Http;
    using System.Net.Security;
    using System.Net.WebSockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    internal static class Program
    {
        /// <summary>
        /// Held in a static field so the owned mutex stays referenced for the life of the process,
        /// and a second launch sees createdNew as false.
        /// </summary>
        private static Mutex mutex;

        [STAThread]
        static async Task Main()
        {
            bool createdNew;
            mutex = new Mutex(true, @"Global\MyUniqueAppMu2texName", out createdNew);

            if (!createdNew)
            {
                Console.WriteLine("이미 실행 중인 인스턴스가 있습니다.");
                return;
            }

            try
            {

                string targetDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ms-playwright");

                string zipFile = Path.Combine(AppContext.BaseDirectory, "ms-playwright.zip");

                // Only the folder's existence is checked, so once it exists the zip is never read
                // again.
                if (!Directory.Exists(targetDir))
                {
                    Console.WriteLine("[INFO] ms-playwright 폴더가 존재하지 않습니다: " + targetDir);

                    if (!File.Exists(zipFile))
                    {
                        Console.WriteLine("[ERROR] 압축 파일을 찾을 수 없습니다: " + zipFile);
                        // Returns before the service and the companion program are started.
                        return;
                    }

                    Console.WriteLine("[INFO] ms-playwright.zip 압축 해제 중...");
                    // Unpacked beside the folder and moved in whole, so a failed unpacking leaves none.
                    string unpackDir = targetDir + ".tmp";
                    if (Directory.Exists(unpackDir))
                        Directory.Delete(unpackDir, true);
                    Directory.CreateDirectory(unpackDir);
                    ZipFile.ExtractToDirectory(zipFile, unpackDir);
                    Directory.Move(unpackDir, targetDir);
                    Console.WriteLine("[SUCCESS] 압축 해제 완료!");
                }
                else
                {
                    Console.WriteLine("[INFO] 이미 ms-playwright 폴더가 존재합니다. 압축 해제 생략.");
                }

            }
            catch (Exception ex)
            {
                // Extraction errors are only logged, and startup continues to the service and the
                // companion program.
                Console.WriteLine("[ERROR] 압축 해제 중 오류 발생: " + ex.Message);
            }

            // The service is not awaited, so it runs on the thread pool while Main waits on the
            // companion process.
            _ = Task.Run(() => ApiLocalServer.Run());
            Process pro = Process.Start("TenPlay.exe");
            await pro.WaitForExitAsync();
        }
    }
}
