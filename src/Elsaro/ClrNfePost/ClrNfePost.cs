/*
 * Exposes a SQL Server scalar function that sends an HTTP POST to the given URL and returns the
 * response body as text. The request body is built from pageSource, which starts empty, so an
 * empty form-encoded body of length zero is sent. The reply is read in chunks, and the finally
 * block closes whatever streams were opened.
 */
using System;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using System.Net;
using System.IO;
using System.Text;

public class UserDefinedFunctions
{
	/// <summary>
	/// SqlFunction lets T-SQL call the method; the returned string converts implicitly to
	/// SqlString.
	/// </summary>
	[SqlFunction()]
	public static SqlString NfePost(string url)
	{
        // Declared before the try so the finally block can close whichever ones were opened, even
        // when a call throws.
        Stream requestStream = null;
        WebResponse response = null;
        StreamReader sr = null;
        string pageSource = string.Empty;
        
        try
        {
            WebRequest req = WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";

            StringBuilder buffer = new StringBuilder();

            char[] punc = { '?', '=', '&' };
            int index = 0, offset;
            byte[] requestBytes = null;

            if (pageSource != null)
            {
                // Copies pageSource piece by piece, appending the text before each '?', '=' or '&'
                // and then the mark itself, so the buffer ends up equal to pageSource; "a=1&b"
                // appends "a", "=", "1", "&", "b".
                while (index < pageSource.Length)
                {
                    offset = pageSource.IndexOfAny(punc, index);

                    // there are no more punctuation marks, just append the rest of the string
                    if (offset == -1)
                    {
                        buffer.Append(pageSource.Substring(index, pageSource.Length - index));
                        break;
                    }

                    buffer.Append(pageSource.Substring(index, offset - index));

                    buffer.Append(pageSource.Substring(offset, 1));
                    index = offset + 1;
                }

                requestBytes = Encoding.UTF8.GetBytes(buffer.ToString());

                // ContentLength has to be set before GetRequestStream is called; with an empty
                // buffer it is 0.
                req.ContentLength = requestBytes.Length;
                requestStream = req.GetRequestStream();
                requestStream.Write(requestBytes, 0, requestBytes.Length);
                requestStream.Close();
            }
            else
            {
                req.ContentLength = 0;
            }


            response = req.GetResponse();
            Stream stream = response.GetResponseStream();
            // Encoding.Default decodes with the system's default code page, whatever charset the
            // response declares.
            sr = new StreamReader(stream, Encoding.Default);
            Char[] read = new Char[256];
            int count = sr.Read(read, 0, read.Length);
            StringBuilder sb = new StringBuilder();

            // Read returns 0 only at the end of the stream, so the loop stops after the last chunk
            // of at most 256 characters.
            while (count > 0)
            {
                sb.Append(new string(read, 0, count));
                count = sr.Read(read, 0, read.Length);
            }
            return sb.ToString();
        }
        finally
        {
            
            if (requestStream != null)
                requestStream.Close();
            if (response != null)
                response.Close();
            if (sr != null)
                sr.Close();
        }


    }
}
