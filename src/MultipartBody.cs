/*
 * Builds a multipart/form-data body holding a single file, collected in a memory stream. It writes
 * an opening boundary line, then the disposition and type headers, then the raw file bytes, then
 * the closing boundary.
 */
using System;
using System.IO;
using System.Text;

namespace GalriTro;

internal static class MultipartBody
{
    /// <summary>Build a single-file multipart/form-data body and return both bytes and Content-Type header.</summary>
    public static byte[] BuildFile(string fieldName, string fileName, string contentType,
                                    byte[] fileBytes, out string contentTypeHeader)
    {
        // A fresh GUID makes it very unlikely that the boundary text also appears inside the file
        // bytes, which would cut the part short.
        var boundary = "----CallaTecBoundary" + Guid.NewGuid().ToString("N");
        contentTypeHeader = "multipart/form-data; boundary=" + boundary;
        using var ms = new MemoryStream();
        void Write(string text) { var b = Encoding.UTF8.GetBytes(text); ms.Write(b, 0, b.Length); }
        Write("--" + boundary + "\r\n");
        Write($"Content-Disposition: form-data; name=\"{fieldName}\"; filename=\"{fileName}\"\r\n");
        Write("Content-Type: " + contentType + "\r\n\r\n");
        ms.Write(fileBytes, 0, fileBytes.Length);
        Write("\r\n--" + boundary + "--\r\n");
        return ms.ToArray();
    }
}
