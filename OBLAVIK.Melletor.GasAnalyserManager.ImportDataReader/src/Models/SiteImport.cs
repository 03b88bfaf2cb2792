/*
 * Loads site data from a folder of XML files and turns one borehole group of a site into sample
 * points. The constructor reads Sites.xml from the folder root, then for each site reads
 * Boreholes.xml from a subfolder named after the site, plus the comment and question files that
 * the site names, from the Comments and Questions subfolders. Any missing file is replaced by an
 * empty object with an empty list. Any exception during loading is caught and recorded in
 * errormessage, which stays null on success. GetSPForSitesGroup then works from the loaded sites
 * and the channels given to the constructor.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models
{
    public class SiteImport 
    {
        public Sites SiteGroup { get; set; }
        public ChannelCollection Channels { get; set; }
        public string errormessage{get;set;}

        public SiteImport(string datapath, ChannelCollection channels)
        {
            try
            {
                // Channels is set first, so it is kept even when a later read fails.
                Channels = channels;

                // The four serializers are created once and reused for every site.
                XmlSerializer serializer = new XmlSerializer(typeof(Sites));
                XmlSerializer boreholesSerializer = new XmlSerializer(typeof(BoreholeGroups));
                XmlSerializer commentsSerializer = new XmlSerializer(typeof(Comments));
                XmlSerializer questionSerializer = new XmlSerializer(typeof(QuestionFile));

                String sitespath = Path.Join(datapath, "Sites.xml");

                if (File.Exists(sitespath))
                {
                    using (FileStream fs = File.OpenRead(sitespath))
                    {
                        SiteGroup = (Sites)serializer.Deserialize(fs);
                    }
                }
                else
                {
                    SiteGroup = new Sites();
                    // An empty list makes the site loop below run zero times instead of failing.
                    SiteGroup.SiteList = new List<Site>();
                }

                foreach (Site site in SiteGroup.SiteList)
                {
                    String boreholespath = Path.Join(datapath, site.name, "Boreholes.xml");
                    // Comment and question files are named per site, so sites naming the same file
                    // each deserialize their own copy.
                    String commentspath = Path.Join(datapath, "Comments", site.Comments);
                    String questionspath = Path.Join(datapath, "Questions", site.Questions);

                    if (File.Exists(boreholespath))
                    {
                        using (FileStream fs = File.OpenRead(boreholespath))
                        {
                            site.SiteBoreHoleGroups = (BoreholeGroups)boreholesSerializer.Deserialize(fs);
                        }
                    }
                    else
                    {
                        site.SiteBoreHoleGroups = new BoreholeGroups();
                        site.SiteBoreHoleGroups.Groups = new List<Group>();
                    }

                    if (File.Exists(commentspath))
                    {
                        using (FileStream fs = File.OpenRead(commentspath))
                        {
                            site.SiteComments = (Comments)commentsSerializer.Deserialize(fs);
                        }
                    }
                    else
                    {
                        site.SiteComments = new Comments();
                        site.SiteComments.CommentList = new List<Comment>();
                    }

                    if (File.Exists(questionspath))
                    {
                        using (FileStream fs = File.OpenRead(questionspath))
                        {
                            site.SiteQuestions = (QuestionFile)questionSerializer.Deserialize(fs);
                        }
                    }
                    else
                    {
                        site.SiteQuestions = new QuestionFile();
                        site.SiteQuestions.Questions = new List<Question>();
                    }
                }


            }
            catch
            {
                // Loading stops at the first failure, so earlier sites may already have their
                // groups, comments and questions, while SiteGroup stays null if Sites.xml itself
                // failed.
                errormessage = "Could not convert data from file. Make sure it is in the right format";
            }
        }

        public SamplePointCollection GetSPForSitesGroup(string sitename,string groupname)
        {
            SamplePointCollection collection = new SamplePointCollection();
            
            Site site = SiteGroup.SiteList.Find(x => x.name == sitename);

            // A group name that matches nothing yields an empty collection rather than an error.
            var group = site.SiteBoreHoleGroups.Groups.Find(x => x.gname == groupname);

            if (group != null)
            {
                // idx is the borehole's zero-based position in the group and is passed to each
                // conversion, for example 0, 1, 2 for three boreholes.
                int idx = 0;
                foreach (var item in group.Boreholes)
                {
                    collection.Add(item.ConvertToData(0, 0, site.SiteComments.CommentList, idx, Channels));
                    idx++;
                }
            }

            return collection;
        }

    }
}
