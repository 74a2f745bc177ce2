/*
 * Holds one header and a list of MC objects, and is the root object that XmlSerializer writes to
 * and reads from the index file. addMC points each added MC's Header at this root's header, and
 * setHeaderToMCs does the same for every MC after deserialization. merge only appends another
 * root's list, so those MCs stay linked to their old header. Before writing,
 * prepareForSerialization stamps the current time and the list count on the header, then calls
 * prepareForSerialization on each MC.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using SHL7MessageConfirmationIndexFileManagement;

namespace SHL7MessageConfirmationMessageManagement
{	
    public class MCRootNode
    {		
        private MCHeader mcHeader;
        private List<MC> mcList = new List<MC>();		

        public MCRootNode()
        {			
        }
		
		public MCHeader McHeader
        {						
			get{return mcHeader;}
            set{mcHeader = value;}			
		}

        public List<MC> McList
        {
            get{return mcList;}
            set{mcList = value;}
        }
		
		public void initialize()
		{
            this.McList = new List<MC>();
			this.McHeader = new MCHeader();
			this.McHeader.buildRootPath();
		}
		
		public void addMC(MC mc)
		{
			mc.Header = this.McHeader;
            this.McList.Add(mc);	
		}
		
        //Cette méthode ajoute une racine à la liste
        public void merge(MCRootNode rootNodeToMerge)
		{
			this.McList.AddRange(rootNodeToMerge.McList);
		}
		
        public void prepareForSerialization()
        {			
            // mcHeader must be set first, by initialize or the McHeader setter; a root made only
            // by the constructor throws NullReferenceException here.
            mcHeader.DernierTelechargement = DateTime.Now;
            mcHeader.NombreDeMessages = this.McList.Count;
            foreach(MC mc in this.McList)
            {
                mc.prepareForSerialization();
            }
        }

        public void mergeConfirmationXMLFiles()
        {
            foreach (MC mc in this.McList)
            {
                mc.mergeConfirmationXMLFile();
            }
        }
		
        public void setHeaderToMCs()
		{
			//Attention la balise header n'est pas sérialisé dans chaque Mt
			//mais par la suite il faut setter le Header auquel MT appartient
			//pour chacun des mt
            foreach(MC mc in this.McList)
            {
                mc.Header = this.McHeader;
            }
		}

        public int countMC()
        {
            if (mcList == null)
                return 0;
            else
                return mcList.Count;
        }
	}
}
