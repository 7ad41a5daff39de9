using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace QuaraTro.Models
{
    /// <summary>
    /// A usage record of one setup run, posted as JSON to AppBar.UsageLogUrl.
    /// </summary>
    public class UsageLogEntry
    {
        public string ProjectFingerprint { get; set; }
        public string SourceFileName { get; set; }
        public string TargetFileName { get; set; }
        public int SheetCount { get; set; }
        public bool CopyFromLinkedModel { get; set; }

        /// <summary>
        /// A failed post ends in the returned task, so a caller that does not await it goes on.
        /// </summary>
        public static async Task Send(ProjectSetupInstance projectSetupInstance)
        {
            var entry = new UsageLogEntry
            {
                ProjectFingerprint = projectSetupInstance.ProjectFingerprint,
                SourceFileName = Path.GetFileName(projectSetupInstance.SourceRevitFile),
                TargetFileName = Path.GetFileName(projectSetupInstance.TargetRevitFile),
                SheetCount = projectSetupInstance.ProjectSetupSheets.Count,
                CopyFromLinkedModel = projectSetupInstance.CopyFromLinkedModel
            };

            var postData = new StringContent(JsonConvert.SerializeObject(entry), Encoding.UTF8, "application/json");

            using (var client = new HttpClient())
            {
                var content = await client.PostAsync(AppBar.UsageLogUrl, postData);
                content.EnsureSuccessStatusCode();
            }
        }
    }
}
