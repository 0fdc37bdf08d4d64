/*
 * Carries the state of a running search to event handlers: progress, a remaining count, a result
 * URL, a single Record and a list of Records. It also carries an error message whose presence
 * alone drives the Error flag.
 */
using System;
using System.Collections.Generic;

namespace Velnefen.Search
{
    public class SearchEventArgs : EventArgs
    {
        private string _error = string.Empty;

        /// <summary>
        /// True for any non-empty message; assigning null to ErrMsg makes this getter throw
        /// NullReferenceException.
        /// </summary>
        public bool Error { get { return _error.Length > 0; } }
        public string ErrMsg { get { return _error; } set { _error = value; } }

        private double _progress;
        private int _count;
        private string _url;
        private Record _record;
        private List<Record> _recordList;//这个是要构建的，但是由于他的出现，使得与Record的联系太紧密

        public string ResultUrl { get {return _url;} set{_url = value;} }
        public double Progress { get { return _progress; } set { _progress = value; } }
        public Record Product { get { return _record; } set { _record = value; } }
        //公布还剩多少的变量
        public int Count { get { return _count; } set { _count = value; } }
        public List<Record> DataSet { get { return _recordList; } set { _recordList = value; } }

        public SearchEventArgs()
        {
        }
    }
}
