/*
 * Tracks the pages that page methods apply to, in two dictionaries keyed by page URL: a previous
 * set read from an XML cache file by InitializeFromFile, and a current set built through
 * AddExisting and AddNew. A caller loads the file first, looks up each page's cached entry with
 * GetExistingInfo to compare its per-file change dates, then adds the page to the current set.
 * RemoveExistingInfo drops cached entries. HasChanges becomes true when a new page is added or a
 * cached entry is removed, and enumeration yields only the current set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using EnvDTE;

namespace AlnoVan.PageMethods.Addin
{
    /// <summary>
    /// The pages in which pagemethods will be applied
    /// </summary>
    internal class PageList : IEnumerable<PageList.Page>
    {
        /// <summary>
        /// Kept only until InitializeFromFile finds a Settings element; if that element lacks the
        /// attribute, GetAttribute returns an empty string, which replaces this default.
        /// </summary>
        private string _BaseNamespace = Constants.NAMESPACE_DefaultBase;
        
        private string _BaseUrl;
        /// <summary>
        /// Starts false, is set by AddNew or by a RemoveExistingInfo call that removes an entry,
        /// and is never reset.
        /// </summary>
        private bool _HasChanges;
        /// <summary>
        /// Current pages, filled by AddExisting and AddNew; this is what enumeration returns.
        /// </summary>
        private Dictionary<string, Page> _Pages;
        /// <summary>
        /// Pages read by InitializeFromFile; entries are only ever removed afterwards, never added.
        /// </summary>
        private Dictionary<string, Page> _PreviousPages;

        public PageList()
        {
            _HasChanges = false;
            _Pages = new Dictionary<string, Page>();
            _PreviousPages = new Dictionary<string, Page>();
        }

        public string BaseNamespace
        {
            get
            {
                return _BaseNamespace;
            }
        }
        
        public string BaseUrl
        {
            get
            {
                return _BaseUrl;
            }
        }

        public bool HasChanges
        {
            get
            {
                return _HasChanges;
            }
        }
        
        /// <summary>
        /// Add from the existing cache, which is the list last used to generate page methods
        /// </summary>
        /// <param name="page">The page to add</param>
        public void AddExisting(Page page)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }
            if (string.IsNullOrEmpty(page.Url))
            {
                throw new ArgumentException("page.Url must be provided.");
            }

            // Dictionary.Add throws ArgumentException on a duplicate key, so each URL can enter
            // the current set once across AddExisting and AddNew together.
            _Pages.Add(page.Url, page);
        }

        /// <summary>
        /// Add a new page that was found since the last time pagemethods were generated
        /// </summary>
        /// <param name="page">The page to add</param>
        public void AddNew(Page page)
        {
            if (page == null)
            {
                throw new ArgumentNullException("page");
            }
            if (string.IsNullOrEmpty(page.Url))
            {
                throw new ArgumentException("page.Url must be provided.");
            }

            _Pages.Add(page.Url, page);
            // Unlike AddExisting, a newly found page marks the list as changed.
            _HasChanges = true;
        }
        
        /// <summary>
        /// The pages read from the file, less those removed since.
        /// </summary>
        public IEnumerable<Page> PreviousPages
        {
            get
            {
                return _PreviousPages.Values;
            }
        }

        public bool ContainsUrl(string url)
        {
            return _Pages.ContainsKey(url);
        }
        
        /// <summary>
        /// Get information about a page that was already generated
        /// </summary>
        /// <param name="url">The url of the page</param>
        public Page GetExistingInfo(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }

            // An uncached URL yields null rather than an exception, so callers can treat null as a
            // page not generated before.
            if (!_PreviousPages.ContainsKey(url))
            {
                return null;
            }

            return _PreviousPages[url];
        }

        public Page GetPage(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }

            if (!_Pages.ContainsKey(url))
            {
                return null;
            }

            return _Pages[url];
        }

        public void InitializeFromFile(string filename)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, the document's external DTDs and entities are not fetched while
            // loading.
            doc.XmlResolver = null;
            doc.Load(filename);

            // The path matches a Settings child under a root of any name, whereas pages below are
            // read only when the root element is named Pages.
            XmlElement xmlSettings = (XmlElement)doc.SelectSingleNode("/*/Settings");
            if (xmlSettings != null)
            {
                _BaseNamespace = xmlSettings.GetAttribute("baseNamespace");
                _BaseUrl = xmlSettings.GetAttribute("baseUrl");
            }
            
            XmlNodeList xmlPages = doc.SelectNodes("/Pages/Page");
            foreach (XmlElement xmlPage in xmlPages)
            {
                string url = xmlPage.GetAttribute("url");

                // Page elements without a url attribute are skipped without error.
                if (!string.IsNullOrEmpty(url))
                {
                    Page page = new Page(url);
                    page.XmlElement = xmlPage;
                    
                    XmlNodeList xmlFiles = xmlPage.SelectNodes("Files/File");
                    foreach (XmlElement xmlFile in xmlFiles)
                    {
                        string name = xmlFile.GetAttribute("name");
                        if (!string.IsNullOrEmpty(name))
                        {
                            DateTime changeDate;
                            // ToLocalTime treats a parsed value of unspecified kind as UTC and
                            // shifts it by the local offset; a value parsed with an offset is
                            // already local and stays as it is.
                            if (DateTime.TryParse(xmlFile.GetAttribute("changeDate"), out changeDate))
                            {
                                changeDate = changeDate.ToLocalTime();
                            }
                            else
                            {
                                // A missing or unparseable date becomes MinValue, which is earlier
                                // than any real change date.
                                changeDate = DateTime.MinValue;
                            }
                            
                            // A repeated file name under one page makes Add throw and aborts the
                            // whole load.
                            page.Files.Add(name, new PageFile(name, changeDate));
                        }
                    }

                    // A duplicate page URL in the file also throws here, leaving the pages read
                    // before it in the previous set.
                    _PreviousPages.Add(page.Url, page);
                }
            }
        }

        /// <summary>
        /// Remove a page from the list (used when it doesn't have any page methods)
        /// </summary>
        /// <param name="url">The url for the page to remove</param>
        public void RemoveExistingInfo(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }

            // Remove returns false for an unknown URL, so removing something absent leaves
            // HasChanges as it was.
            if (_PreviousPages.Remove(url))
            {
                _HasChanges = true;
            }
        }

        public IEnumerator<Page> GetEnumerator()
        {
            foreach (Page p in _Pages.Values)
            {
                yield return p;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Name and change date are fixed by the constructor; the name must be non-empty.
        /// </summary>
        internal class PageFile
        {
            private DateTime _ChangeDate;
            private string _Name;

            public PageFile(string name, DateTime changeDate)
            {
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentNullException("name");
                }
                _Name = name;
                _ChangeDate = changeDate;
            }

            public DateTime ChangeDate
            {
                get
                {
                    return _ChangeDate;
                }
            }

            public string Name
            {
                get
                {
                    return _Name;
                }
            }
        }

        internal class Page
        {
            private string _Url;

            public Page(string url)
            {
                if (string.IsNullOrEmpty(url))
                {
                    throw new ArgumentNullException("url");
                }
                _Url = url;
            }

            public string Url
            {
                get
                {
                    return _Url;
                }
            }

            /// <summary>
            /// Keyed by file name, so GetFile lookups follow the name attribute read from the file.
            /// </summary>
            public Dictionary<string, PageFile> Files = new Dictionary<string, PageFile>();
            /// <summary>
            /// Methods, DocComment and IsVerified keep their default values within this class and
            /// are filled by callers.
            /// </summary>
            public List<CodeFunction> Methods = new List<CodeFunction>();
            public string DocComment;
            public bool IsVerified;
            /// <summary>
            /// Set only for pages built by InitializeFromFile, pointing at the element they were
            /// read from.
            /// </summary>
            public XmlElement XmlElement;

            /// <summary>
            /// An empty name throws, while an unknown name returns null.
            /// </summary>
            public PageFile GetFile(string name)
            {
                if (string.IsNullOrEmpty(name))
                {
                    throw new ArgumentNullException("name");
                }

                if (!Files.ContainsKey(name))
                {
                    return null;
                }

                return Files[name];
            }
        }
    }
}
