/*
 * Translates text through the public Google Translate service in two ways. TranslateText splits
 * the input at sentence punctuation, then cuts each sentence into space-bounded chunks of at most
 * about 80 characters. It fetches each chunk with HtmlDoc.GetJavascript and pulls the translated
 * pieces out of the script response with regular expressions. TranslateArticle sends the whole
 * text as a multipart file upload through PostMimeArticle and returns the decoded text of the
 * first pre element. Counter and Priority read and write static fields, so all instances share
 * them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Velnefen.Search.Translate
{
    public class Google : ITranslator
    {
        private static int counter = 0;
        private static int priority = 0;
        private HtmlDoc html = new HtmlDoc();

        #region "ITranslator Members"
        public int Priority { get { return priority; } set { priority = value; } }
        public int Counter { get { return counter; } set { counter = value; } }

        private static Object _lock = new Object();

        /// <summary>
        /// Each pass cuts at the last space at or before index 80 and leaves that space at the
        /// start of the remainder. For example, 100 characters with spaces only at 50 and 90 give a
        /// 50-character chunk, then a 50-character tail that is added after the loop. With no space
        /// at all, Substring(0, -1) throws, and the long remainder is added whole.
        /// </summary>
        private string[] GetShortSentences(string sentence)
        {
            List<string> newlist = new List<string>();
            try
            {
                newlist.Clear();
                while (sentence.Length > 80)
                {
                    // A space only at index 0 takes the whole sentence as the chunk, which ends
                    // the loop and appends an empty final entry.
                    string v = (sentence.LastIndexOf(" ", Math.Min(80, sentence.Length)) == 0)
                        ? sentence : sentence.Substring(0, sentence.LastIndexOf(" ", Math.Min(80, sentence.Length)));
                    sentence = sentence.Remove(0, v.Length);
                    newlist.Add(v);
                }
            }
            catch(Exception ex)
            {
                Debug.WriteLine(ex.ToString());
            }
            newlist.Add(sentence);
            return newlist.ToArray();
        }

        /// <summary>
        /// Sends postHeader, then the article bytes in the given encoding, then the closing
        /// boundary. ContentLength is set to their summed sizes before writing, so all three parts
        /// must be written exactly. Any failure is logged and returns null.
        /// </summary>
        private HtmlDocument PostMimeArticle(string url, string encoding, string boundary, string postHeader, string article)
        {
            HtmlDocument doc = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.Method = "POST";
                request.UserAgent = @"Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.31 (KHTML, like Gecko) Chrome/26.0.1410.64 Safari/537.31";
                request.Accept = "*/*";
                // Ten minutes, in milliseconds.
                request.Timeout = 10 * 60 * 1000;
                request.KeepAlive = true;
                request.AllowAutoRedirect = false;
                string tail = "\r\n--" + boundary + "--\r\n";
                byte[] headBytes = Encoding.UTF8.GetBytes(postHeader);
                byte[] tailBytes = Encoding.UTF8.GetBytes(tail);
                byte[] textBytes = null;
                using (Stream stream = new MemoryStream(Encoding.GetEncoding(encoding).GetBytes(article)))
                {
                    using (BinaryReader reader = new BinaryReader(stream, Encoding.GetEncoding(encoding)))
                    {
                        textBytes = reader.ReadBytes((int)reader.BaseStream.Length);
                    }
                }
                request.ContentLength = headBytes.Length + textBytes.Length + tailBytes.Length;
                using (Stream post = request.GetRequestStream())
                {
                    post.Write(headBytes, 0, headBytes.Length);
                    post.Write(textBytes, 0, textBytes.Length);
                    post.Write(tailBytes, 0, tailBytes.Length);
                }
                using (WebResponse res = request.GetResponse())
                using (StreamReader reader = new StreamReader(res.GetResponseStream(), Encoding.GetEncoding(encoding)))
                {
                    string page = reader.ReadToEnd();
                    doc = new HtmlDocument(); 
                    // Tabs and CRLF pairs are stripped before parsing, so text nodes in the result
                    // lose those characters.
                    page = page.Replace("\t", "");
                    page = page.Replace("\r\n", "");
                    doc.LoadHtml(page);
                }
            }
            catch(Exception ex) { 
                Debug.WriteLine(ex.ToString()); 
            }
            return doc;
        }

        /// <summary>
        /// Blank input returns empty without any request. An empty first result triggers one retry
        /// with the same encoding. The shared Counter increments once per non-blank call, whether
        /// or not a translation came back.
        /// </summary>
        public string TranslateText(string input, string from, string to)
        {
            string output = string.Empty;
            if (input.Trim().Length == 0) return output;//保证了才,接下面的一个步骤，不会的时候出现无数次的失败。并给某一字判定它是空的
            output = TranslateText(input, from, to, @"UTF-8");
            if (output.Length == 0) output = TranslateText(input, from, to, @"UTF-8");
            Counter++;
            return output;
        }

        //不能真正的实现翻译，只能取出语句的第一种解释
        public string TranslateText(string input, string from, string to, string encoding)
        {
            string translation;
            char[] delimiters = new char[] { '.', '?', '!', ';', '\n', '。', '、', '！', '？' };
            // The delimiters themselves are dropped, and a "。" is appended after each translated
            // sentence, so "Hi. Bye" returns two translations each followed by "。".
            string[] sentences = input.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            string output = string.Empty;
            foreach (string sentence in sentences)
            {
                foreach (string chunk in GetShortSentences(sentence))
                {
                    // The target language fills both hl and tl, while from fills sl.
                    string url = string.Format(@"http://translate.google.co.jp/translate_a/t?client=t&text={0}&hl={2}&sl={1}&tl={2}&ie=UTF-8&oe=UTF-8&multires=1&otf=1&ssel=0&tsel=0&sc=1",
                        Uri.EscapeDataString(chunk), from, to);
                    //&sl은 語言, &tl은 目標語言, gb2312 = GB2312-80,utf8
                    string src = html.GetJavascript(url, encoding);
                    // The from value is inserted into the pattern unescaped. Only the first
                    // bracketed block that ends with that source language is taken, and no match
                    // leaves t empty.
                    Match m = Regex.Match(src, string.Format(@"\[\[\["".*?\]\],,""{0}"",,", from));
                    string t = m.Success ? m.Value : string.Empty;
                    Regex reg = new Regex(@"\["".*?""\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                    MatchCollection matchCol = reg.Matches(t);
                    if (matchCol.Count > 1) Debug.Write("");
                    List<string[]> container = new List<string[]>();
                    foreach (Match match in matchCol)
                    {
                        // Each quoted group is split on "," boundaries and stripped of quotes.
                        // Only its first field is used below, so groups ["a","b"] and ["c","d"]
                        // give "a c".
                        t = match.Value.Trim(new char[] { '[', ']' });
                        string[] fields = t.Split(new string[] { "\",\"" }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < fields.Length; i++) fields[i] = fields[i].Trim(new char[] { '"' });
                        container.Add(fields);
                    }
                    translation = string.Empty;
                    for (int i = 0; i < container.Count; i++)
                    {
                        translation += container[i][0];
                        translation += " ";
                    }
                    output += translation.Trim().Replace("\\\"", "\"");
                }
                output += @"。";
            }
            // When no sentence produced text, the output holds only "。" marks; returning empty
            // here lets the short overload retry.
            if (output.Replace("。", "").Trim().Length == 0) return string.Empty;//handle all the "\n"
            return output;
        }

        public string TranslateArticle(string input, string from, string to, string encoding)
        {
            Stream stream = new MemoryStream();
            string api_URL = "http://translate.googleusercontent.com/translate_f";
            // The boundary is built from HtmlDoc.GenerateSecretPass(16) after a fixed prefix, and
            // every part below is separated by it.
            string mimeBoundaryString = HtmlDoc.GenerateSecretPass(16);
            string MimeBoundary = "----WebKitFormBoundary" + mimeBoundaryString +"";
            string post = string.Empty;
            post += @"--" + MimeBoundary + "\r\n";
            post += @"Content-Disposition: form-data; name=""sl"" " + "\r\n\r\n";
            post += @from + "\r\n";
            post += @"--" + MimeBoundary + "\r\n";
            post += @"Content-Disposition: form-data; name=""tl"" " + "\r\n\r\n";
            post += @to + "\r\n";
            post += @"--" + MimeBoundary + "\r\n";
            post += @"Content-Disposition: form-data; name=""js"" " + "\r\n\r\n";
            post += @"n" + "\r\n";
            post += @"--" + MimeBoundary + "\r\n";
            post += @"Content-Disposition: form-data; name=""prev"" " + "\r\n\r\n";
            post += @"_t" + "\r\n";
            post += @"--" + MimeBoundary + "\r\n";
            post += @"Content-Disposition: form-data; name=""hl"" " + "\r\n\r\n";
            post += @"ja" + "\r\n";
            post += @"--" + MimeBoundary + "\r\n";
            post += @"Content-Disposition: form-data; name=""ie"" " + "\r\n\r\n";
            post += encoding.ToUpper() + "\r\n";
            post += @"--" + MimeBoundary + "\r\n";
            post += @"Content-Disposition: form-data; name=""eotf"" " + "\r\n\r\n";
            post += @"1" + "\r\n";
            post += @"--" + MimeBoundary + "\r\n";
            // The text field is left with an empty value, and the article itself travels as the
            // translate.txt file part, whose body and closing boundary PostMimeArticle appends.
            post += @"Content-Disposition: form-data; name=""text"" " + "\r\n\r\n";
            post += @"--" + MimeBoundary + "\r\n";
            post += @"Content-Disposition: form-data; name=""file""; filename=""translate.txt""" + "\r\n";
            post += @"Content-Type: text/plain" + "\r\n\r\n";

            HtmlDocument doc = PostMimeArticle(api_URL, encoding, MimeBoundary, post, input);
            // Only the first pre element is read, and its inner text is passed through
            // HtmlDoc.Decode; a null document or no pre element yields an empty string.
            if (doc != null && doc.DocumentNode != null && doc.DocumentNode.SelectSingleNode(".//pre") != null)
            {
                HtmlNode pre = doc.DocumentNode.SelectSingleNode(".//pre");
                return HtmlDoc.Decode(pre.InnerText);
            }
            return string.Empty;
        }
        #endregion
    }
}
