/*
 * Uploads one file, or every file directly inside a folder, to an HTTP endpoint as a single
 * multipart/form-data POST. The endpoint, the path, a bearer token and a status-file path come
 * from the four command-line arguments. Main first walks the file list to add up the exact body
 * length, then walks it again in the same order to write each boundary, part header and file
 * content, so both passes must build identical headers. Progress percentages go to the console
 * while bytes stream, and the server's reply is saved to the status file or printed when the
 * server answers with an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace uploader {
    internal class streamUploader {
        private static void Main(string[] args) {
            string endpointUri = args[0];
            string folderPath = args[1];
            string authorization = args[2];
            string uploadStatus = args[3];
            try {
                FileAttributes attr = File.GetAttributes(folderPath);

                //detect whether its a directory or file
                string[] allDirectoryFiles;
                // Directory.GetFiles returns only the files at the folder's top level, not those
                // in subfolders; a plain file path becomes a one-element list.
                if ((attr & FileAttributes.Directory) == FileAttributes.Directory) {
                    allDirectoryFiles = System.IO.Directory.GetFiles(folderPath);
                } else {
                    allDirectoryFiles = new string[] { folderPath };
                }

                // An empty folder ends the program here, before any request is made.
                if (allDirectoryFiles.Length == 0) {
                    Console.WriteLine("No files found in folder given in args.");
                    return;
                }

                try {
                    //Create WebRequest object that will use a 30 minute timeout
                    HttpWebRequest request = WebRequest.Create(endpointUri) as HttpWebRequest;
                    //Set content type and boundary
                    string randBoundBase = "----------------------------";
                    // The boundary is the dash prefix plus the current tick count in hex, so it
                    // differs from run to run.
                    string boundary = randBoundBase + DateTime.Now.Ticks.ToString("x");
                    request.ContentType = "multipart/form-data; boundary=" + boundary;
                    request.Method = "POST";
                    request.KeepAlive = true;
                    request.Timeout = 1800000; //30 minutes
                    request.Credentials = CredentialCache.DefaultCredentials;

                    //Add heaer authorization
                    request.Headers.Add(HttpRequestHeader.Authorization, "bearer " + authorization);
                    //Boundary structure
                    byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                    byte[] closingBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

                    List<string> filesAdded = allDirectoryFiles.ToList<string>();

                    //Header given for each file. (filesAdded.IndexOf(fileName) is so index is added to each field name)
                    string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";

                    //Compute content length of stream
                    long contentLength = 0;

                    // This first pass opens each file only to read its size and sends nothing yet.
                    // Its header bytes must be built exactly as in the sending loop below, or the
                    // declared length will not match the body.
                    foreach (string fileName in filesAdded) {
                        //Use a new file info to find the file
                        FileInfo f = new FileInfo(fileName);
                        string fileNameString = f.Name;

                        //Bug fix for problematic characters in skp files
                        if (fileNameString.Contains(".zip")) {
                            // Only the text before the first ".zip" is kept and the extension is
                            // added back, so "scan.zip.tmp" is sent as "scan.zip" and a bare
                            // ".zip" becomes "file.zip". Names containing neither extension are
                            // sent unchanged.
                            fileNameString = f.Name.Split(new string[] { ".zip" }, StringSplitOptions.None)[0];

                            if (fileNameString.Length < 1) {
                                fileNameString = "file";
                            }

                            fileNameString += ".zip";
                        } else if (fileNameString.Contains(".skp")) {
                            fileNameString = f.Name.Split(new string[] { ".skp" }, StringSplitOptions.None)[0];

                            if (fileNameString.Length < 1) {
                                fileNameString = "file";
                            }

                            fileNameString += ".skp";
                        }

                        // The field name is "file" plus the path's position in the list, such as
                        // file0 or file1; IndexOf returns the first match, so each distinct path
                        // gets its own index.
                        byte[] formItemBytes = System.Text.Encoding.UTF8.GetBytes(string.Format(headerTemplate, "file" + filesAdded.IndexOf(fileName), fileNameString));

                        FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                        contentLength += formItemBytes.Length;
                        contentLength += fileStream.Length;

                        // Every file is preceded by one boundary; the closing boundary follows the last.
                        contentLength += boundaryBytes.Length;

                        fileStream.Close();
                    }

                    // This must equal exactly the bytes written below. Each file adds its header,
                    // its length and one boundary, and the closing boundary is added once: one
                    // 1,000-byte file with a 120-byte header, a 49-byte boundary and a 51-byte
                    // closing boundary counts 1000 + 120 + 49 + 51 = 1220.
                    contentLength += closingBytes.Length;
                    // The declared length goes out as the request's content length, so the bytes
                    // written below must add up to exactly this total.
                    request.ContentLength = contentLength;

                    using Stream requestStream = request.GetRequestStream();

                    // oldPercent is kept across files, so a new file's first value is printed
                    // unless it rounds to the same number as the last one printed.
                    float oldPercent = 0f;
                    try {
                        foreach (string fileName in filesAdded) {
                            // The boundary begins with CRLF, which also ends the previous file's
                            // content before the next part starts.
                            requestStream.Write(boundaryBytes, 0, boundaryBytes.Length);


                            //Use a new file info to find the file
                            FileInfo f = new FileInfo(fileName);
                            string fileNameString = f.Name;

                            //Bug fix for problematic characters in skp files
                            if (fileNameString.Contains(".zip")) {
                                fileNameString = f.Name.Split(new string[] { ".zip" }, StringSplitOptions.None)[0];

                                if (fileNameString.Length < 1) {
                                    fileNameString = "file";
                                }

                                fileNameString += ".zip";
                            } else if (fileNameString.Contains(".skp")) {
                                fileNameString = f.Name.Split(new string[] { ".skp" }, StringSplitOptions.None)[0];

                                if (fileNameString.Length < 1) {
                                    fileNameString = "file";
                                }

                                fileNameString += ".skp";
                            }

                            byte[] formItemBytes = System.Text.Encoding.UTF8.GetBytes(string.Format(headerTemplate, "file" + filesAdded.IndexOf(fileName), fileNameString));
                            requestStream.Write(formItemBytes, 0, formItemBytes.Length);
                            using FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);

                            int bytesRead = 0;
                            long totalLength = 0;
                            // Files are copied in 10 KB chunks, so a large file is never held in
                            // memory whole.
                            byte[] buffer = new byte[1024 * 10];
                            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0) {
                                totalLength += bytesRead;
                                requestStream.Write(buffer, 0, bytesRead);
                                // For example, a 20,480-byte file read in 10,240-byte chunks gives
                                // 50 and then 100. An empty file never enters the loop, so there
                                // is no division by zero and no line printed.
                                var percent = (totalLength * 100F) / fileStream.Length;

                                // A line is printed only when the value rounded to one decimal
                                // changes; the format right-aligns it in 12 characters, such as "
                                // 50.0%".
                                if (oldPercent != Math.Round(percent, 1)) {
                                    Console.WriteLine(string.Format("{0,12:#.0}%", percent));
                                    oldPercent = (float)Math.Round(percent, 1);

                                    //Wrote to console for C# function and redirected in front to update progress bar.
                                }
                            }

                            fileStream.Close();
                        }

                        // The closing boundary, ending in "--", marks the end of the multipart
                        // body and is written once after the last file.
                        requestStream.Write(closingBytes, 0, closingBytes.Length);
                        requestStream.Close();

                        //Read response to string
                        WebResponse response = request.GetResponse();
                        String responseContent = new StreamReader(response.GetResponseStream()).ReadToEnd();
                        response.Close();

                        // The whole response body overwrites the file named by the fourth
                        // argument.
                        File.WriteAllText(uploadStatus, responseContent);
                    } catch (WebException e) when (e.Response != null) {
                        using (WebResponse response = e.Response) {
                            HttpWebResponse httpResponse = (HttpWebResponse)response;
                            Console.WriteLine("Error code: {0} : " + httpResponse.StatusCode, (int)httpResponse.StatusCode);
                            using (Stream data = response.GetResponseStream()) {
                                Console.WriteLine(new StreamReader(data).ReadToEnd());
                            }
                        }
                    }
                } catch (Exception e) {
                    Console.WriteLine("Exception : Uploading : " + e.Message + "\n" + e.StackTrace);
                }
            } catch (Exception e) {
                // This outer handler covers failures reading the path's attributes or listing the
                // folder, such as a path that does not exist.
                Console.WriteLine("Exception : Getting all files from " + folderPath + "  : " + e.Message + "\n" + e.StackTrace);
            }
        }
    }
}
