// Stand-in for the HttpMultipartParser library, which the NuGet registry here does not serve: only the members
// PrilaNor calls. It hands the parsing of the multipart/form-data body on to ASP.NET Core's MultipartReader.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace HttpMultipartParser
{
    public class FilePart
    {
        public string FileName { get; }
        public Stream Data { get; }

        public FilePart(string fileName, Stream data)
        {
            FileName = fileName;
            Data = data;
        }
    }

    public class MultipartFormDataParser
    {
        public List<FilePart> Files { get; } = new List<FilePart>();

        /// <summary>Reads the body's parts; those with a file name become Files.</summary>
        public static async Task<MultipartFormDataParser> ParseAsync(Stream stream, string boundary)
        {
            var parser = new MultipartFormDataParser();
            var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(boundary).Value, stream);
            MultipartSection section;
            while ((section = await reader.ReadNextSectionAsync()) != null)
            {
                if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition))
                    continue;
                var fileName = HeaderUtilities.RemoveQuotes(disposition.FileName).Value;
                if (string.IsNullOrEmpty(fileName))
                    continue;
                var data = new MemoryStream();
                await section.Body.CopyToAsync(data);
                data.Position = 0;
                parser.Files.Add(new FilePart(fileName, data));
            }
            return parser;
        }
    }
}
