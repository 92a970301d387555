using System;
using System.Threading;
using Pelvotra.Auxiliary;
using System.Collections.Generic;

namespace Pelvotra.MessageProtocol
{
    /// <summary>
    /// TMMessage: The main class to hold XML messages defined by TMSP.
    /// </summary>
    /// <example>
    /// // The following code demonstrates correct usage of TMMessage and fetching values inside tags.
    /// <code>
    /// // Message to create TMMessage object with
    /// string msg = "<root>" +
    ///                  "<header>" +
    ///                      "<dUID>5AF49114680D</dUID>" +
    ///                      "<sUID>1c.2a.0a.be.e2.b6</sUID>" +
    ///                      "<port>Client2</port>" +
    ///                      "<destLevel>Application</destLevel>" +
    ///                      "<action>StartClient</action>" +
    ///                  "</header>" +
    ///                  "<content>NA</content>" +
    ///              "</root>";
    /// 
    /// TMMessage message = new TMMessage(msg);     // Construct TMMessage object with above message
    /// 
    /// string uid  = message.GetHeaderValue("dUID");         // Will return uid value string "5AF49114680D"
    /// string time = message.GetContentValue("content");     // Will return content value string "NA"
    /// </code>
    /// </example>
    public class TMMessage
    {
        // Message root and header
        private static Action<int> _sleepAction = (time) => { Thread.Sleep(time); };
        private const string ROOT = "root";
        private const string HEADER = "header";
        private const string CONTENT = "content";
        private const string TRAIL = "trail";
        private const string DUID  = "dUID";
        private const string SUID  = "sUID";
        private const string PORT = "port";
        private const string DESTLEVEL = "destLevel";
        private const string ACTION = "action";

        private const string BEGINROOT = "<"+ ROOT+">";
        private const string ENDROOT = "</" + ROOT + ">";
        private const string BEGINHEADER = "<" + HEADER + ">";
        private const string ENDHEADER = "</" + HEADER + ">";
        private const string BEGINCONTENT = "<" + CONTENT + ">";
        private const string ENDCONTENT = "</" + CONTENT + ">";
        private const string BEGINTRAIL = "<" + TRAIL +">";
        private const string ENDTRAIL = "</" + TRAIL + ">";
        private const string DUIDBEGIN = "<" + DUID + ">";
        private const string DUIDEND = "</" + DUID + ">";
        private const string SUIDBEGIN = "<" + SUID + ">";
        private const string SUIDEND = "</" + SUID + ">";
        private const string PORTBEGIN = "<" + PORT + ">";
        private const string PORTEND = "</" + PORT + ">";
        private const string DESTLEVELBEGIN = "<" + DESTLEVEL + ">";
        private const string DESTLEVELEND = "</" + DESTLEVEL + ">";
        private const string ACTIONBEGIN = "<" + ACTION + ">";
        private const string ACTIONEND = "</" + ACTION + ">";

        private string _message;
        private string _header;
        private string _content;
        private string _trail;
        private Dictionary<string, string> _headerValues;
        private Dictionary<string, string> _contentValues;
        private Dictionary<string, string> _trailValues;
        
        /// <summary>
        /// Creates a new instance of the TMMessage using the argument string.
        /// </summary>
        /// <param name="message">The TMSP compatible message string to parse.</param>
        public TMMessage(string message)
        {
            // Parsing runs in the constructor, so the message must be non-null; the header,
            // content and trail are each searched from the start of the whole message.
            _message = message;
            _headerValues = new Dictionary<string, string>();
            _contentValues = new Dictionary<string, string>();
            _trailValues = new Dictionary<string, string>();
            getHeader();
            getContent();
            getTrail();
        }

        /// <summary>
        /// Gets the Header property.
        /// </summary>
        public string Header
        {
            get { return _header; }
        }

        /// <summary>
        /// Gets the Content property.
        /// </summary>
        public string Content
        {
            get { return _content; }
        }

        /// <summary>
        /// Gets the Trail property.
        /// </summary>
        public string Trail
        {
            get { return _trail; }
        }

        /// <summary>
        /// Parses and initializes message header.
        /// </summary>
        private void getHeader()
        {
            string value = null;
            
            // _header is null when either header tag is missing, and getInnerText would then throw
            // on it, so a message without a header fails to construct.
            _header = getInnerXml(BEGINHEADER, ENDHEADER, _message);
            value = getInnerText(DUIDBEGIN, DUIDEND, _header);
            // Dictionary.Add takes each key once; the header keys are fixed, so a tag missing from
            // the message is stored as a null value rather than left out.
            _headerValues.Add(DUID, value);
            value = getInnerText(SUIDBEGIN, SUIDEND, _header);
            _headerValues.Add(SUID, value);
            value = getInnerText(PORTBEGIN, PORTEND, _header);
            _headerValues.Add(PORT, value);
            value = getInnerText(DESTLEVELBEGIN, DESTLEVELEND, _header);
            _headerValues.Add(DESTLEVEL, value);
            value = getInnerText(ACTIONBEGIN, ACTIONEND, _header);
            _headerValues.Add(ACTION, value);
        }

        /// <summary>
        /// Parses and initializes message content.
        /// </summary>
        private void getContent()
        {
            string value = null;
            // _content keeps its own tags, so the inner text is taken from that string with the
            // same tags again.
            _content = getInnerXml(BEGINCONTENT, ENDCONTENT, _message);
            // With no content element _content is null and this call throws, so every accepted
            // message needs a content element.
            value = getInnerText(BEGINCONTENT, ENDCONTENT, _content);
            _contentValues.Add(CONTENT, value);
        }

        /// <summary>
        /// Parses and initializes message trail.
        /// </summary>
        private void getTrail()
        {
            string value = null;
            _trail = getInnerXml(BEGINTRAIL, ENDTRAIL, _message);
            // A trail element is required as well; CreateMessage always writes an empty one, which
            // gives an empty trail value.
            value = getInnerText(BEGINTRAIL, ENDTRAIL, _trail);
            _trailValues.Add(TRAIL, value);
        }
        
        /// <summary>
        /// Returns the message element for the key argument.
        /// </summary>
        /// <param name="key">The message key separated into root, header, content and trail.</param>
        /// <returns>The string value for the key.</returns>
        public string GetHeaderValue(string key)
        {
            string value = null;
            // Unknown keys give null; header tags absent from the message are stored as null too,
            // so callers cannot tell the two apart.
            _headerValues.TryGetValue(key, out value);
            return value;
        }

        /// <summary>
        /// Returns the message element for the key argument.
        /// </summary>
        /// <param name="key">The message key separated into root, header, content and trail.</param>
        /// <returns>The string value for the key.</returns>
        public string GetContentValue(string key)
        {
            string value = null;
            _contentValues.TryGetValue(key, out value);
            return value;
        }

        /// <summary>
        /// Returns the message element for the key argument.
        /// </summary>
        /// <param name="key">The message key separated into root, header, content and trail.</param>
        /// <returns>The string value for the key.</returns>
        public string GetTrailValue(string key)
        {
            string value = null;
            _trailValues.TryGetValue(key, out value);
            return value;
        }

        private static void DumpMalformExpression(IAsyncResult result)
        {
            FileInfo file = new FileInfo("D:\\PelvotraXMessagesLogged\\" + Guid.NewGuid() + ".txt", (string)result.AsyncState);
            Helper.AppendToFile(file);
        }
        private static void DumpMultiMessages(IAsyncResult result)
        {
            FileInfo file = (FileInfo)result.AsyncState;
            Helper.AppendToFile(file);
        }
        /// <summary>
        /// Verifies if there are multiple <root> data inside the messages and returns them as a list.
        /// </summary>
        /// <param name="messages">The input string to check against.</param>
        public static List<string> ResolveMultipleRoot(string messages)
        {
            // The blank lines only separate the raw input from the split messages when they are
            // joined for the log text below.
            string originalMsg = messages + "\n\r\n\r";


            int beginIndex = 0, endIndex = 0;
            
            string oneMessage;
            List<string> msgList = new List<string>();

            // Text before the first root tag is cut out here but never added to the list, so any
            // leading fragment is dropped.
            int start = messages.IndexOf(BEGINROOT, 0);
            if (start != 0)
            {
                string message;
                if (start >= 0)
                    message = messages.Substring(0, start);
                else
                    message = messages.Substring(0, messages.Length);
            }

            do
            {
                oneMessage = "";
                // The search resumes past the previous start tag; the end tag is always taken as
                // the first one after this start, so nested roots are not supported.
                beginIndex = messages.IndexOf(BEGINROOT, beginIndex);

                if (beginIndex >= 0)
                    endIndex = messages.IndexOf(ENDROOT, beginIndex);

                if (beginIndex >= 0 && endIndex >= 0)
                {
                    // If the end tag comes before the start tag, nothing moves beginIndex forward and
                    // the next pass finds the same positions again.
                    if (beginIndex < endIndex)
                    {
                        oneMessage = messages.Substring(beginIndex, endIndex - beginIndex + ENDROOT.Length);
                        msgList.Add(oneMessage);
                        beginIndex = beginIndex + BEGINROOT.Length;
                        endIndex = endIndex + ENDROOT.Length;
                    }
                }
                else
                {
                    if (beginIndex < 0)
                    {
                        break;
                    }

                    // A start tag with no closing tag is a partial message; it is cut out but not
                    // returned, so the caller loses that tail.
                    string message = messages.Substring(beginIndex, messages.Length - beginIndex);
                    break;
                }
            } while (beginIndex >= 0 && endIndex >= 0);


            if (msgList.Count > 0)
            {
                foreach (string str in msgList)
                {
                    originalMsg = originalMsg + str + "\n\r";
                }
                FileInfo file = new FileInfo("D:\\PelvotraXMessagesLogged\\" + Guid.NewGuid() + ".txt", originalMsg);
                return msgList;
            }
            // Null rather than an empty list when no complete root is found, so callers must check
            // for null.
            return null;
        }

        /// <summary>
        /// Returns the message text between the given boundaries.
        /// </summary>
        /// <param name="startSequence">The object to retrieve text after.</param>
        /// <param name="endSequence">The object to retrieve text untill.</param>
        /// <param name="sequence">That string containing the text to be retrieved.</param>
        /// <returns>The string containing the text between the boundaries.</returns>
        private string getInnerXml(string startSequence, string endSequence, string sequence)
        {
            int beginIndex = 0;
            int endIndex = 0;
            string msg = null;
            // The end tag is found at or after the start tag, so with several matching elements
            // only the first is returned.
            beginIndex = sequence.IndexOf(startSequence, beginIndex);
            if (beginIndex >= 0)
            {
                endIndex = sequence.IndexOf(endSequence, beginIndex);
            }

            // Returns the element with its own tags, so "<content>NA</content>" comes back whole.
            // Null means one of the tags is missing.
            if (beginIndex >= 0 && endIndex >= 0)
            {
                msg = "";
                if (beginIndex < endIndex)
                {
                    msg = sequence.Substring(beginIndex, endIndex - beginIndex + endSequence.Length);
                    beginIndex = beginIndex + startSequence.Length;
                    endIndex = endIndex + endSequence.Length;
                }

            }

            return msg;
        }

        public bool IsForMe(string uid)
        {
            // The header value "all" acts as a broadcast address and matches every uid. A missing
            // dUID gives null here and this line throws.
            if (GetHeaderValue(DUID).ToString().Equals("all"))
                return true;

            if (GetHeaderValue(DUID).ToString().Equals(uid))
                return true;
            return false;
        }
        
        /// <summary>
        /// Returns the message text between the given boundaries.
        /// </summary>
        /// <param name="startSequence">The object to retrieve text after.</param>
        /// <param name="endSequence">The object to retrieve text untill.</param>
        /// <param name="sequence">That string containing the text to be retrieved.</param>
        /// <returns>The string containing the text between the boundaries.</returns>
        private string getInnerText(string startSequence, string endSequence, string sequence)
        {
            int beginIndex = 0;
            int endIndex = 0;
            string msg = null;
            beginIndex = sequence.IndexOf(startSequence, beginIndex);
            if (beginIndex >= 0)
            {
                endIndex = sequence.IndexOf(endSequence, beginIndex);
            }

            if (beginIndex >= 0 && endIndex >= 0)
            {
                msg = "";
                if (beginIndex < endIndex)
                {
                    // The length assumes the end tag is exactly one character longer than the
                    // start tag, which holds for every matched pair here. For
                    // "<port>Client2</port>" the start tag is at 0 and the end tag at 13, so the
                    // length is 13 - 0 - 7 + 1 = 7 and the result is "Client2".
                    msg = sequence.Substring(beginIndex + startSequence.Length, (endIndex - beginIndex) - endSequence.Length + 1);
                    beginIndex = beginIndex + startSequence.Length;
                    endIndex = endIndex + endSequence.Length;

                }

            }


            return msg;
        }

        /// <summary>
        /// Gets or creates an appropriate XML TMSP complaint message.
        /// </summary>
        /// <param name="destinationUID">The unique id for the destination.</param>
        /// <param name="sourceUID">The unique id for the source.</param>
        /// <param name="port">The port used for the connection.</param>
        /// <param name="destLevel">The destination level in the client stack.</param>
        /// <param name="action">The action to be performed.</param>
        /// <param name="content">The content of the message being sent.</param>
        /// <returns>The XML message string.</returns>
        public static string CreateMessage(string destinationUID, string sourceUID, string port, object destLevel, object action, object content)
        {
            string message;
            message = BEGINROOT;
            message = message + BEGINHEADER;
            message = message + DUIDBEGIN + destinationUID + DUIDEND;
            message = message + SUIDBEGIN + sourceUID + SUIDEND;
            message = message + PORTBEGIN + port + PORTEND;
            // Both level and action are written as their enum numbers, not names, so
            // DestinationLevel.Device goes out as "1". Receivers must compare numbers, and
            // reordering the enums changes what is sent.
            message = message + DESTLEVELBEGIN + Convert.ToInt32(destLevel).ToString() + DESTLEVELEND;
            message = message + ACTIONBEGIN + Convert.ToInt32(action).ToString() + ACTIONEND;
            message = message + ENDHEADER;
            // Content is written as it is, without escaping, so text holding "</content>" or
            // "</root>" breaks both the parsing and the splitting.
            message = message + BEGINCONTENT + content.ToString() + ENDCONTENT;
            message = message + "<trail></trail>";
            message = message + ENDROOT;
            return message;
        }
    }
}
