/*
 * Two plain data holders with preset defaults and no behavior. FeedbackItem carries a message and
 * the details that go with it. FeedbackResult carries the fields that describe an outcome.
 */
using System;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace BmcKit
{
    public sealed class FeedbackItem
    {
        public string Kind = "problem";
        public string Message = "";
        public string Contact = "";
        public string Version = "";
        public string Windows = "";
        public string Language = "zh";
        /// <summary>
        /// Every instance gets its own GUID, written as 36 characters in hyphenated 8-4-4-4-12 hex
        /// groups.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("D");
    }

    public sealed class FeedbackResult
    {
        public bool Sent;
        public int Status;
        public int RetryAfter;
        public string Reference = "";
        public string Problem = "";
    }
}
