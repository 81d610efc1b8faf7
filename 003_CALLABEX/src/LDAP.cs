using System;
using System.Text;
using System.Collections;
using System.Data;
using System.DirectoryServices.Protocols;
using System.Net;

namespace CALLABEX
{
public class LDAP
{
    public string      strVersion         = "1.4.11";
    public Hashtable   htLookupValues  = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

    public Hashtable   htMetaIndex     = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
    public Hashtable   htStagingIndex  = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
    public ArrayList   alDelta         = new ArrayList();
    public ArrayList   alNoSync        = new ArrayList();

    public string strAccountName
    {
        get;
        set;
    }
    public string strActive
    {
        get;
        set;
    }
    public string strDisplayName
    {
        get;
        set;
    }
    public string strJoin
    {
        get;
        set;
    }
    public string strRoleOnly
    {
        get;
        set;
    }

    public  Schema     oSchema     = new Schema();

public int Extract(AdapterPropertyValues stProperties, ref DataTable dt, ref Hashtable htUniqueValues, ref Hashtable htUniqueAttributes)
{
    int returnValue     = 0;
    int iRows           = 0; 
    int iPageResGet     = 0; 
    int iPageRes;
    string strLDAPPort  = "389";
    string strLdapServer  = "";
    bool isSSL          = false;

    string stName      = stProperties.stName;
    string stAccountContainer = stProperties.stAccountContainer;
    string stSchema     = stProperties.stSchema;
    string stLoadMode   = stProperties.stLoadMode;
    string stType       = stProperties.stType;

    string stSearchFilter = stProperties.stSearchFilter;
    string stFilterAttribute = stProperties.stFilterAttribute;
    string stFilterValue = stProperties.stFilterValue;
            
    Logger.log(Logger.DBG2,"LDAP Version: " + strVersion);

    try
    {
        iPageRes = Int32.Parse(stProperties.stPageSize);
        string[] ldapSection = new string[3];
        ldapSection = stProperties.stResource.Split(':');
        if(ldapSection[0].Equals("ldaps",StringComparison.OrdinalIgnoreCase))
        {
            isSSL = true;
            strLDAPPort = "636";
        }
        if(ldapSection.Length > 2)
        {
            strLDAPPort = ldapSection[2];
        }
        Logger.log(Logger.DBG3, "LDAP Extract server " + stName + " = " + ldapSection[1].Substring(2) + " port " + strLDAPPort + " SSL " + isSSL.ToString());
        strLdapServer = ldapSection[1].Substring(2);
        strLdapServer = strLdapServer + ":" + strLDAPPort;
    }
    catch (Exception e)
    {
        Logger.log(Logger.ERR,"Error: LDAP Extract initialise " + e.Message + " for " + stProperties.stResource);
        return 0;
    }

    try
    {
        if (dt == null)
        {
            dt = new DataTable();
        }
 
        returnValue  = oSchema.ReadSchema(stSchema,stLoadMode,htStagingIndex,htMetaIndex);
        htUniqueAttributes = oSchema.htUniqueAttributes;
        strAccountName = oSchema.strAccountName;
        strActive      = oSchema.strActive;
        strDisplayName = oSchema.strDisplayName;
        strJoin        = oSchema.strJoin;
        alNoSync       = oSchema.alNoSync;
        alDelta        = oSchema.alDelta;
        Logger.log(Logger.DBG2,"LDAP Extract Schema length= " + returnValue + " of " + stSchema);
        if (! htMetaIndex.Contains("distinguishedName"))
        {
            Logger.log(Logger.ERR,"Error: LDAP Schema must contain meta attribute \"distinguishedName\"");
            throw new CustomException("LDAP Extract");
        }
        oSchema.strObjectName = "distinguishedName";

        Adapters.InitializeMeta(dt, htMetaIndex);
    }
    catch (Exception e)
    {
        Logger.log(Logger.ERR,"Error: LDAP Extract Exception " + e.Message);
        Logger.log(Logger.DBG2,e.StackTrace);
        throw new CustomException("LDAP Extract");
    }

    if (strJoin.Equals(""))
    {
        Logger.log(Logger.ERR,"Error: LDAP Schema " + stSchema + " has no join property");
        throw new CustomException("LDAP load");
    }
   
    // Create LDAP Connection
    LdapConnection ldapConnection = new LdapConnection(strLdapServer);
    try
    {
        Logger.log(Logger.DBG2,"LDAP Extract " + strLdapServer + " isSSL " + isSSL.ToString());

        NetworkCredential nc = new NetworkCredential(stProperties.stAdminAccount, stProperties.stPasswd);
        ldapConnection.Credential = nc;
        ldapConnection.AuthType = AuthType.Basic;
        ldapConnection.SessionOptions.SecureSocketLayer = isSSL;
        ldapConnection.SessionOptions.ProtocolVersion = 3;
        if (stProperties.stCertificateTrust.Equals("Yes",StringComparison.OrdinalIgnoreCase))
        {
            Logger.log(Logger.DBG2,"LDAP Extract Trust Certificate = Yes");
            ldapConnection.SessionOptions.VerifyServerCertificate = new VerifyServerCertificateCallback((conn, cert) => { return true; });
        }

        ldapConnection.Bind();
    }
    catch (Exception e)
    {
        Logger.log(Logger.ERR,"Error: LDAP Extract Create Connection " + e.Message + " For " + strLdapServer);
        Logger.log(Logger.DBG2,e.StackTrace);
        throw new CustomException("LDAP Extract");
    }

    try
    {
        String[] attrsReturned = new String[128];

        // Populate string array with attributes to retrieve
        int i = 0;
        foreach (DictionaryEntry de in htStagingIndex)
        {
            attrsReturned[i] = de.Key.ToString();
            Logger.log(Logger.DBG4, "LDAP Extract Search Attributes " + attrsReturned[i]);
            i++;
        }

        // Create Search Request
        SearchRequest searchRequest = new SearchRequest(stAccountContainer, stSearchFilter, SearchScope.Subtree, attrsReturned);

        // Check if paging is required
        if (iPageRes > 0) {
            // Create and add Page Control to Request
            PageResultRequestControl pageRequestControl = new PageResultRequestControl(iPageRes);
            searchRequest.Controls.Add(pageRequestControl);

            // Add Search Option Control to Request
            SearchOptionsControl searchOptionsControl = new System.DirectoryServices.Protocols.SearchOptionsControl(SearchOption.DomainScope);
            searchRequest.Controls.Add(searchOptionsControl);

            // Issue request
            Console.WriteLine("Paged read ");
            while (true)
            {
                iPageResGet++;
                SearchResponse response = (SearchResponse)ldapConnection.SendRequest(searchRequest);

                if (response.Controls.Length != 1 || !(response.Controls[0] is PageResultResponseControl))
                {
		            Logger.log(Logger.ERR,"Error: LDAP Extract server does not support Page control");
		            throw new CustomException("LDAP Extract");
                }

                PageResultResponseControl pageResponse = (PageResultResponseControl)response.Controls[0];
                Console.Write(".");

                foreach(SearchResultEntry entry in response.Entries)
                {
                    DataRow dr = dt.NewRow();
                    if (ExtractAttribute(stProperties, entry, oSchema, ref dr, ref htUniqueValues))
                    {
                        dt.Rows.Add(dr);
                        iRows++;
                    }
                }

                if (pageResponse.Cookie.Length == 0) break;
                pageRequestControl.Cookie = pageResponse.Cookie;
            }
            Logger.log(Logger.DBG2,"LDAP Extract returned " + iRows);
        }
        else
        {
            SearchResponse response = (SearchResponse)ldapConnection.SendRequest(searchRequest);
            Logger.log(Logger.DBG2,"LDAP Extract returned " + response.Entries.Count);
            Logger.log(Logger.DBG2,"LDAP Extract returned " + response.ResultCode.ToString());

            if (! response.ResultCode.ToString().Equals("Success"))
            {
                Logger.log(Logger.ERR,"Error: LDAP Extract response = " + response.ResultCode.ToString());
                throw new CustomException("LDAP Extract");
            }

            foreach(SearchResultEntry entry in response.Entries)
            {
                DataRow dr = dt.NewRow();
                if (ExtractAttribute(stProperties, entry, oSchema, ref dr, ref htUniqueValues))
                {    
                    dt.Rows.Add(dr);
                    iRows++;
                }
            }
        }
    }
    catch (Exception e)
    {
        Logger.log(Logger.ERR,"Error: LDAP Extract. " + e.Message + " For " + stName);
        Logger.log(Logger.DBG2,e.StackTrace);
        throw new CustomException("LDAP Extract");
    }

    returnValue = iRows;
            
    return returnValue;

}

public bool ExtractAttribute(AdapterPropertyValues stProperties, SearchResultEntry entry, Schema Schema, ref DataRow dr, ref Hashtable htUniqueValues)
{
    bool bFilterAccepted = false;
    string stagingAttrName = "";
    string metaAttrName = "";
    string metaValue = "";

    string stName      = stProperties.stName;

    string stFilterAttribute = stProperties.stFilterAttribute;
    string stFilterValue = stProperties.stFilterValue;

    string stType      = stProperties.stType;

    SearchResultAttributeCollection attributes = entry.Attributes; 
        
    foreach(DictionaryEntry de in htMetaIndex)
    {
        metaAttrName = de.Key.ToString();
        stagingAttrName = htMetaIndex[metaAttrName].ToString();

        metaValue = "";
 
        if (stagingAttrName == "")
        {
            Logger.log(Logger.DBG5, "LDAP ExtractAttribute Singleton Attribute " + metaAttrName);
            if (metaAttrName.Equals("resource"))
            {
                metaValue = stName;
            }
        }
        else if (! htStagingIndex.Contains(stagingAttrName))
        {
            Logger.log(Logger.ERR, "Error: LDAP ExtractAttribute Metaverse Attribute " + metaAttrName +  " maps from " + stagingAttrName + " not in Staging");
        }
        else if (! attributes.Contains(stagingAttrName))
        {
            metaValue = "";
            if (stagingAttrName.Equals("dn", StringComparison.OrdinalIgnoreCase))
            {
                metaValue = Adapters.GetNormalizedDN(entry.DistinguishedName);
                Logger.log(Logger.DBG4, "LDAP ExtractAttribute Found " + stagingAttrName + " : " + metaAttrName + " = " + metaValue);
            }
        }
        else
        {
            DirectoryAttribute attribute = entry.Attributes[stagingAttrName];
            metaValue = attribute[0].ToString();

            // Meta attribute present in Staging
            metaValue = ExtractAttributeValue(entry, stagingAttrName, Transaction.delimList[0]);
            metaValue = ExtractActiveAttribute(metaAttrName, metaValue, stType);

        }
        Logger.log(Logger.DBG5, "LDAP ExtractAttribute " + stagingAttrName +  " : " + metaAttrName  + " = " + metaValue);

        metaValue = Transforms.Transform(oSchema.htEvaluate,metaAttrName,metaValue,htLookupValues,Transaction.delimList[0]);

        dr[metaAttrName] = metaValue;
    }

    Transforms.Concatenate(oSchema.liConcat,oSchema.htConcat,dr);
    Transforms.CheckUniqueAttributes(htUniqueValues, oSchema.htUniqueAttributes, dr);

    bFilterAccepted = Adapters.ExtractFilter(stProperties,dr);

    bFilterAccepted = ExtractFilterDeleted(stProperties.stDeletedContainer, dr["distinguishedName"].ToString(), bFilterAccepted);

    if (bFilterAccepted)
    {
        Logger.log(Logger.DBG4, "LDAP ExtractAttribute Added " + dr[strDisplayName] + "\n") ;
    }
    else
    {
        Logger.log(Logger.DBG4, "LDAP ExtractAttribute Skipped ..... " + dr[strDisplayName] + "\n");
    }
    return bFilterAccepted;
}

private string ExtractActiveAttribute(string strMetaAttribute, string strMetaValue , string sldapType)
{
    string strActiveConvert = strMetaValue;
    if (strMetaAttribute.Equals(strActive,StringComparison.OrdinalIgnoreCase))
    {
        if (sldapType.Equals("ADAM"))
        {
            strActiveConvert = "N";
            int userAccountControl = Convert.ToInt32(strMetaValue) & 2;
            if (userAccountControl == 0)
            {
                strActiveConvert = "Y";
            }
        }
        else
        {
        }
    }
    return strActiveConvert;
}

private string ExtractAttributeValue(SearchResultEntry entry, string sStagingAttribute, string sDelim)
{
    string metaValue    = "";

    DirectoryAttribute attribute = entry.Attributes[sStagingAttribute];

    if (entry.Attributes.Contains(sStagingAttribute))
    {
        for (int i=0; i < attribute.Count; i++)
        {
            metaValue = metaValue + attribute[i].ToString() + sDelim;
        }
        metaValue = metaValue.Substring(0,metaValue.Length - sDelim.Length);
    }
    else
    {
        metaValue = "";
    }
    return metaValue;
}

private bool ExtractFilterDeleted(string sDeletedContainer, string sMetaValue, bool bCommit)
{
    bool bReturn = bCommit;
    if (string.IsNullOrEmpty(sDeletedContainer))
    {
        return bReturn;
    }

    if (sMetaValue.ToLower().Contains(sDeletedContainer.ToLower()))
    {
        bReturn = false;
        Logger.log(Logger.DBG5, "LDAP ExtractFilterDeleted " + sDeletedContainer + " " + sMetaValue + " " + bReturn.ToString());
    }

    return bReturn;
}

public int LoadAttribute(LdapConnection connection, string sNewAttributes, string sExistingAttributes, string sManagerMailAttribute, string strDN, string sldapType, bool isSSL)
{
    int returnValue = 0;
    sNewAttributes = sNewAttributes + Transaction.delim2[0];

    while (sNewAttributes.Length > 0)
    {
        string attribute = sNewAttributes.Substring(0, sNewAttributes.IndexOf(Transaction.delim2[0]));
        sNewAttributes = sNewAttributes.Substring(sNewAttributes.IndexOf(Transaction.delim2[0]) + Transaction.delim2[0].Length);
        string metaAttribute = attribute.Substring(0, attribute.IndexOf('='));
        string ldapAttribute = metaAttribute;
        string ldapValue = attribute.Substring(attribute.IndexOf('=') + 1);

        if (metaAttribute.Equals("ManagerMail"))
        {
            Logger.log(Logger.DBG5,"LDAP LoadAttribute ManagerMail supressed");
            continue;
        }
        else if (metaAttribute.Equals("passwdTemplate"))
        {
            continue;
        }

        if (htMetaIndex.ContainsKey(metaAttribute))
        {
            try
            {
                string stagingAttribute = htMetaIndex[metaAttribute].ToString();
                if (stagingAttribute.Equals("dn",StringComparison.OrdinalIgnoreCase) | stagingAttribute.Equals("distinguishedName",StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                else if (stagingAttribute.Equals("sAMAccountName",StringComparison.OrdinalIgnoreCase))
                {
                    Logger.log(Logger.DBG5, "LDAP LoadAttribute suppress sAMAccountName");
                    continue;
                }
                try
                {
                    if (metaAttribute.Equals(strActive,StringComparison.OrdinalIgnoreCase))
                    {
                        int userAccountControl = 0;
                        if (sldapType.Equals("ADAM"))
                        {
                            string[] attrsReturned = new string[128];
                            string searchFilter = "(objectClass=Person)";
 
                            attrsReturned[0] = "userAccountControl";
                            SearchRequest searchRequest = new SearchRequest(strDN, searchFilter, SearchScope.Subtree, attrsReturned);
                            SearchResponse response = (SearchResponse)connection.SendRequest(searchRequest);
                            if (! response.ResultCode.ToString().Equals("Success"))
                            {
                                Logger.log(Logger.ERR,"Error: LDAP LoadAttribute Get userAccountControl response = " + response.ResultCode.ToString());
                                throw new CustomException("LDAP LoadAttribute");
                            }
                            SearchResultEntry entry = response.Entries[0];
                            DirectoryAttribute userAccountAttribute = entry.Attributes["userAccountControl"];
                            userAccountControl = Convert.ToInt32(userAccountAttribute[0].ToString());
                            Logger.log(Logger.DBG5, "LDAP LoadAttribute userAccountControl=" + userAccountControl);
                        }
                        if (! isSSL && ldapValue.Equals("Y"))
                        {
                            Logger.log(Logger.DBG5, "LDAP LoadAttribute not SSL userAccountControl supressed");
                        }
                        else if (isSSL && ldapValue.Equals("Y"))
                        {
                            if (sldapType.Equals("ADAM"))
                            {
                                userAccountControl &= 0xFFFFFD;
                                ldapValue = userAccountControl.ToString();
                            }
                            else
                            {
                            }
                        }
                        else
                        {
                            if (sldapType.Equals("ADAM"))
                            {
                                userAccountControl |= 0x0002;
                                ldapValue = userAccountControl.ToString();
                            }
                            else
                            {
                            }
                        }
                    }

                    Logger.log(Logger.DBG3, "LDAP LoadAttribute stagingName " + stagingAttribute + " MetaName " + metaAttribute + " Value " + ldapValue);
                    if (ldapValue.Length == 0)
                    {
                        if (Transaction.GetValueFromAttributes(sExistingAttributes, metaAttribute).Length > 0)
                        {
                            Logger.log(Logger.DBG5, "LDAP LoadAttribute Delete " + stagingAttribute);
                            ModifyRequest modifyRequest;

                            modifyRequest = new ModifyRequest(strDN, DirectoryAttributeOperation.Delete, stagingAttribute);

                            DirectoryResponse modifyResponse = connection.SendRequest(modifyRequest);
                            Logger.log(Logger.DBG5, "LDAP LoadAttribute Delete response " + modifyResponse.ResultCode.ToString() + " " + stagingAttribute);
                        }
                    }       
                    else
                    {
                        Logger.log(Logger.DBG5, "LDAP LoadAttribute Existing values " + sExistingAttributes + " MetaName " + metaAttribute + " value " + Transaction.GetValueFromAttributes(sExistingAttributes, metaAttribute));
                        if (Transaction.GetValueFromAttributes(sExistingAttributes, metaAttribute).Length > 0)
                        {
                            Logger.log(Logger.DBG5, "LDAP LoadAttribute Replace " + stagingAttribute + " with " + ldapValue);
                            ModifyRequest modifyRequest = new ModifyRequest(strDN, DirectoryAttributeOperation.Replace, stagingAttribute, ldapValue);
                            DirectoryResponse modifyResponse = connection.SendRequest(modifyRequest);
                            Logger.log(Logger.DBG5, "LDAP LoadAttribute Replace response " + modifyResponse.ResultCode.ToString() + " " + stagingAttribute);
                        }
                        else
	                    {
                            if (strDN.ToLower().Contains(stagingAttribute.ToLower() + "="))
                            {
                                continue;
                            }

                            Logger.log(Logger.DBG5, "LDAP LoadAttribute Add " + stagingAttribute);
                            ModifyRequest modifyRequest = new ModifyRequest(strDN, DirectoryAttributeOperation.Add, stagingAttribute, ldapValue);
                            DirectoryResponse modifyResponse = connection.SendRequest(modifyRequest);
                            Logger.log(Logger.DBG5, "LDAP LoadAttribute Add response " + modifyResponse.ResultCode.ToString() + " " + stagingAttribute);
                        }
                    }
                }
                catch (DirectoryOperationException de)
                {
                    Logger.log(Logger.ERR,"Error: LDAP LoadAttribute " + stagingAttribute + " ModifyRequest failed " + de.Message);
                    Logger.log(Logger.DBG2,de.StackTrace);
                    throw new CustomException("LDAP LoadAttribute");
                }
            }
            catch (Exception e)
            {
                Logger.log(Logger.ERR,"Error: LDAP LoadAttribute " + e.Message);
                Logger.log(Logger.DBG2,e.StackTrace);
                throw new CustomException("LDAP LoadAttribute");
            }
        }
    }        
    return returnValue;
}

public int LoadDNAttribute(LdapConnection connection, string sNewAttributes, string sExistingAttributes, string sContainer, string sDN)
{
    string RDNValue = "";
    int returnValue = 0;

    string metaAttribute = "distinguishedName";
    if (Transaction.GetValueFromAttributes(sNewAttributes, metaAttribute).Length > 0)
    {
        returnValue++;

        RDNValue = (Transaction.GetValueFromAttributes(sNewAttributes, metaAttribute));
        try
        {
            MoveToNewParent(connection, RDNValue, sDN);
        }
        catch (Exception e)
        {
            Logger.log(Logger.ERR, "Error: LDAP MoveToNewParent failed " + e.Message);
        }
    }

    string RDNAttribute = sDN.Substring(0, sDN.IndexOf("="));
    Logger.log(Logger.DBG3,"LoadDNAttribute RDN = " + RDNAttribute);
    if (htStagingIndex.ContainsKey(RDNAttribute))
    {
        if (Transaction.GetValueFromAttributes(sNewAttributes, htStagingIndex[RDNAttribute].ToString()).Length > 0)
        {
            string sOldDN = "";
            string sNewRDN = "";

            returnValue++;

            sOldDN = RDNAttribute + "=" + Transaction.GetValueFromAttributes(sExistingAttributes, htStagingIndex[RDNAttribute].ToString()) + "," + sContainer;
            sNewRDN = RDNAttribute + "=" + Transaction.GetValueFromAttributes(sNewAttributes, htStagingIndex[RDNAttribute].ToString());
            Logger.log(Logger.DBG2,"LDAP LoadDNAttribute Old DN " + sOldDN);
            Logger.log(Logger.DBG2,"LDAP LoadDNAttribute New DN " + sNewRDN + "," + sContainer);
                        
            ModifyDNRequest modifyDNRequest = new ModifyDNRequest(sOldDN,sContainer,sNewRDN);
            ModifyDNResponse modifyDNResponse = null;
            try
            {
                modifyDNResponse = (ModifyDNResponse)connection.SendRequest(modifyDNRequest);

            }
            catch (Exception e)
            {
                Logger.log(Logger.ERR,"Error: LDAP LoadDNAttribute ModifyDNRequest failed " + e.Message);
                Logger.log(Logger.DBG2,"ModifyDNRequest status " + (modifyDNResponse != null ? modifyDNResponse.ResultCode.ToString() : ""));
                Logger.log(Logger.DBG2,e.Message);
                Logger.log(Logger.DBG2,e.StackTrace);
                throw new CustomException("LDAP LoadDNAttribute");
            }
            Logger.log(Logger.DBG2,"LDAP LoadDNAttribute New CN " + modifyDNResponse.ResultCode);
        }
    }
    return returnValue;
}

public ArrayList Load(AdapterPropertyValues stProperties, ArrayList aAction, string sAction, CALLABEXMessage oMess, string sManagerMailAttribute)
{
    string strResource = "";
    ArrayList alLoadStatus = new ArrayList();
    string stagingAttributes = "";
    
    Logger.log(Logger.DBG2,"LDAP Version:" + strVersion);

    string stResource = stProperties.stResource;
    string stAdminAccount = stProperties.stAdminAccount;
    string stSchema = stProperties.stSchema;
    string stDeletedContainer = stProperties.stDeletedContainer;
    string stType      = stProperties.stType;
    string strPort = "389";
    bool isSSL = false;

    string[] varArray = new string[4];
    string[] attrList = new string[2];

    string strLdapServer;
    string[] ldapSection = new string[4];
    try
    {
        ldapSection = stResource.Split(':');
        if(ldapSection[0].Equals("ldaps",StringComparison.OrdinalIgnoreCase))
        {
            isSSL = true;
            strPort = "636";
        }
        if(ldapSection.Length > 2)
        {
            strPort = ldapSection[2];
            strLdapServer = ldapSection[1].Substring(2);
        } 
        else if (ldapSection.Length > 1)
        {
            strLdapServer = ldapSection[1].Substring(2);
        }
        else
        {
            Logger.log(Logger.ERR, "Error: LDAP Load LdapServer attribute incorrect format " + stResource);
            throw new CustomException("LDAP Load");
        }

        Logger.log(Logger.DBG3,"LDAP Load server " + stResource + " = " + strLdapServer + " port " + strPort + " SSL " + isSSL.ToString());        
        strLdapServer = strLdapServer + ":" + strPort;
    }
    catch (Exception e)
    {
        Logger.log(Logger.ERR,"Error: LDAP Load " + e.Message + " for " + stResource);
        Logger.log(Logger.DBG2,e.StackTrace);
        throw new CustomException("LDAP Load");
    }

    // Read schema for load

    int count = oSchema.ReadSchema(stSchema,"",htStagingIndex,htMetaIndex);
    if (count < 0)
    {
        throw new CustomException("LDAP Load");
    }

    strActive      = oSchema.strActive;
    oSchema.strObjectName = "distinguishedName";

    // Create LDAP Connection
    LdapConnection ldapConnection = new LdapConnection(strLdapServer);
    NetworkCredential nc = new NetworkCredential(stAdminAccount, stProperties.stPasswd);
    ldapConnection.Credential = nc;
    ldapConnection.AuthType = AuthType.Basic;
    ldapConnection.SessionOptions.SecureSocketLayer = isSSL;
    ldapConnection.SessionOptions.ProtocolVersion = 3;
    if (stProperties.stCertificateTrust.Equals("Yes",StringComparison.OrdinalIgnoreCase))
    {
        Logger.log(Logger.DBG2,"LDAP Load Trust Certificate = Yes");
        ldapConnection.SessionOptions.VerifyServerCertificate = new VerifyServerCertificateCallback((con, cert) => { return true; });
    }
    ldapConnection.Bind();

    try
    {
        for (int i = 0; i < aAction.Count; i++)
        {
            varArray = aAction[i].ToString().Split(Transaction.delim1, StringSplitOptions.None);
            strResource = Transaction.GetResourceName(aAction[i].ToString());
            string strDN = Transaction.GetObjectName(aAction[i].ToString());
 
            string strResourceName = Transaction.GetResourceName(aAction[i].ToString());
            string strAttributes = varArray[3];

            if (varArray[2].Equals("Create"))
            {
                if (sAction.Equals("undo"))
                {
                   DeleteRequest deleteRequest = new DeleteRequest(strDN);
                   DeleteResponse deleteResponse = (DeleteResponse)ldapConnection.SendRequest(deleteRequest);
                   Logger.log(Logger.ERR,"LDAP Load " + Transaction.GetResourceName(aAction[i].ToString()) + " Create " + sAction + " " + strDN);
                   string loadStatus = deleteResponse.ResultCode.ToString();
                   Transaction.Audit("LDAP Load " + Transaction.GetResourceName(aAction[i].ToString()) + " Create " + sAction + " " + strDN);
                   alLoadStatus.Add(Transaction.GetResourceName(aAction[i].ToString()) + " Create " + sAction + " " + strDN);
                }
                else
                {
                    string strPassword = Adapters.PasswdGen(Transaction.GetValueFromAttributes(strAttributes,"passwdTemplate"));
                    strAttributes = varArray[3];
                    string strValues = "";
                    try
                    {
                        string[] strObjectClassList = stProperties.stObjectClasses.Split(',');
                        string[] strObjectClasses = strObjectClassList;

                        Logger.log(Logger.DBG2,"LDAP Load " + Transaction.GetResourceName(aAction[i].ToString()) + " Create " + strDN);
                        AddRequest addRequest = new AddRequest(strDN, new System.DirectoryServices.Protocols.DirectoryAttribute[0]);
                        addRequest.Attributes.Add(new System.DirectoryServices.Protocols.DirectoryAttribute("objectClass", strObjectClasses));

                        // Apply Mandatory attributes
                        string strMandatory = GetMandatoryAttributes(stProperties, ldapConnection);
                        string[] mandatoryArray = strMandatory.Split(',');
                        if (stType.Equals("ADAM",StringComparison.OrdinalIgnoreCase))
                        {
                        }
                        else
                        {
                            Logger.log(Logger.DBG2,"LDAP Load Number of Mandatory " + mandatoryArray.Length);
                            for (int j = 0; j < mandatoryArray.Length; j++)
                            {
                                if (mandatoryArray[j].Length > 0)
                                {
                                    Logger.log(Logger.DBG2,"LDAP Load add mandatory attribute " + mandatoryArray[j]);
                                    addRequest.Attributes.Add(new DirectoryAttribute(mandatoryArray[j],"default"));
                                    strValues = strValues + Transaction.delim2[0] + htStagingIndex[mandatoryArray[j]] + "=default";
                                }
                            }
                        }

                        DirectoryResponse addResponse = ldapConnection.SendRequest(addRequest);

                        // Set password
                        if (isSSL)
                        {
                            if (stType.Equals("ADAM"))
                            {
                                string newPassword = "\"" + strPassword + "\"";
                                Byte[] bPassword = System.Text.Encoding.Unicode.GetBytes(newPassword);
                                string sPassword = "unicodePwd";

                                ModifyRequest pwdModifyRequest = new ModifyRequest(strDN, DirectoryAttributeOperation.Add, sPassword, bPassword);
                                DirectoryResponse pwdModifyResponse = ldapConnection.SendRequest(pwdModifyRequest);
 
                                pwdModifyRequest = new ModifyRequest(strDN, DirectoryAttributeOperation.Replace, "userAccountControl", "512");
                                strValues = "active=Y";
                                pwdModifyResponse = ldapConnection.SendRequest(pwdModifyRequest);
                                strResource = pwdModifyResponse.ResultCode.ToString();
                                Logger.log(Logger.DBG2,"LDAP Load password set " + strResource);

                            }
                            else
                            {
                                String hashedPassw;
                                if (stProperties.stPasswordAlgorithm.Equals("SHA-512"))
                                {
                                    hashedPassw = Adapters.GenerateSaltedSHA512(strPassword);
                                }
                                else
                                {
                                    hashedPassw = Adapters.GenerateSaltedSHA1(strPassword);
                                }
                                string sPassword = "userPassword";

                                ModifyRequest pwdModifyRequest = new ModifyRequest(strDN, DirectoryAttributeOperation.Add, sPassword, hashedPassw);
                                DirectoryResponse pwdModifyResponse = ldapConnection.SendRequest(pwdModifyRequest);
 
                                strResource = pwdModifyResponse.ResultCode.ToString();
                                Logger.log(Logger.DBG2,"LDAP Load password set " + strResource);
                            }
                        }
                        else
                        {
                            Logger.log(Logger.ERR,"LDAP Load SSL false. Password not set");
                        }

                        Logger.log(Logger.ERR,"LDAP Load " + Transaction.GetResourceName(aAction[i].ToString()) + " Create " + sAction + " " + strDN);
                        int iDNUpdates = LoadAttribute(ldapConnection, strAttributes, strValues, sManagerMailAttribute, strDN, stType, isSSL);

                        Transaction.Audit("LDAP Load " + Transaction.GetResourceName(aAction[i].ToString()) + " Create " + sAction + " " + strDN);
                        alLoadStatus.Add("LDAP Load " + Transaction.GetResourceName(aAction[i].ToString()) + " Create " + sAction + " " + strDN);
                    }
                    catch (Exception e)
                    {
                        Logger.log(Logger.ERR,"Error: LDAP Load Create Exception " + e.Message);
                        Logger.log(Logger.DBG2,e.StackTrace);
                        throw new CustomException("LDAP Load");
                    }
                    try
                    {
                         oMess.CreateMessage(aAction[i].ToString() + Transaction.delim2[0] + "passwd=" + strPassword, "", Transaction.GetValueFromAction(aAction[i].ToString(), sManagerMailAttribute));
                    }
                    catch (Exception e)
                    {
                        Logger.log(Logger.ERR,"Error: LDAP Load  Create " + e.Message);
                        Logger.log(Logger.DBG3,e.ToString());
                        Logger.log(Logger.DBG3,e.StackTrace);
                    }
                }
            }

            if (varArray[2].Equals("Update"))
            {
                string sContainer = "";
                string sTargetDN = "";
                if (sAction.Equals("undo"))
                {
                    strAttributes = varArray[3];
                    stagingAttributes = varArray[4];
                    sContainer = Adapters.GetDNContainer(Transaction.GetObjectName(aAction[i].ToString()));
                    sTargetDN = Transaction.GetUndoObjectName(aAction[i].ToString(), oSchema.strObjectName);
                }
                else
                {
                    strAttributes = varArray[4];
                    stagingAttributes = varArray[3];
                    sContainer = Adapters.GetDNContainer(Transaction.GetObjectName(aAction[i].ToString()));
                    sTargetDN = Transaction.GetObjectName(aAction[i].ToString());                       
                }

                Logger.log(Logger.ERR,"LDAP Load " + Transaction.GetResourceName(aAction[i].ToString()) + " Update " + sAction + " " + strDN + " => " + strAttributes);
                int iDNUpdates = LoadAttribute(ldapConnection, strAttributes, stagingAttributes, sManagerMailAttribute, sTargetDN, stType, isSSL);
                iDNUpdates = LoadDNAttribute(ldapConnection, strAttributes, stagingAttributes, sContainer, sTargetDN);

                Transaction.Audit("LDAP Load " + Transaction.GetResourceName(aAction[i].ToString()) + " Update " + sAction + " " + strDN + " => " + strAttributes);
                alLoadStatus.Add("LDAP Load " + Transaction.GetResourceName(aAction[i].ToString()) + " Update " + sAction + " " + strDN + " => " + strAttributes);
            }

            if (varArray[2].Equals("Delete"))
            {
                string RDN = strDN.Substring(0,strDN.IndexOf(','));
                string targetContainer = strDN.Substring(strDN.IndexOf(',')+1);              

                ModifyDNRequest deleteRequest;
                if (sAction.Equals("undo"))
                {
                    Logger.log(Logger.DBG5,"LDAP Load Delete undo " + RDN + "," + stDeletedContainer + " " + targetContainer + " " + RDN);
                    deleteRequest = new ModifyDNRequest(RDN + "," + stDeletedContainer,targetContainer,RDN);
                }
                else
                {
                    Logger.log(Logger.DBG5,"LDAP Load Delete do DN=" + strDN + " CN= " + RDN + " New Container=" + stDeletedContainer);
                    deleteRequest = new ModifyDNRequest(strDN, stDeletedContainer, RDN);
                }

                Logger.log(Logger.ERR,"LDAP Load " + Transaction.GetResourceName(aAction[i].ToString()) + " Delete " + sAction + " move " + strDN);
                ModifyDNResponse deleteResponse = (ModifyDNResponse)ldapConnection.SendRequest(deleteRequest);

                Transaction.Audit("LDAP Load " + Transaction.GetResourceName(aAction[i].ToString()) + " Delete " + sAction + " move " + strDN);
                alLoadStatus.Add("LDAP Load " + Transaction.GetResourceName(aAction[i].ToString()) + " Delete " + sAction + " move " + strDN);
            }
         }
    }
    catch (Exception e)
    {
        Logger.log(Logger.ERR,"Error: LDAP Load Exception " + e.Message);
        Logger.log(Logger.DBG2,e.StackTrace);
        throw new CustomException("LDAP Load");
    }
    return alLoadStatus;
}

public int Manual (AdapterPropertyValues stProperties, string sAction, string sManualFile)
{
    string sUserLine;
    string sUserRequest;
    string sPasswordLine = "";
    string sActiveLine = "";
    string[] varArray = new string[2];
    string[] UserAttrArray = new string[32];
    string[] keyArray = new string[2];

    string stName = stProperties.stName;
    string stDeletedContainer = stProperties.stDeletedContainer;
    string stType = stProperties.stType;

    DateTime dTimeNow = System.DateTime.Now;

    Hashtable manAttributes = new Hashtable();
    Logger.log(Logger.DBG3,"LDAP Manual Update " + sAction + " written to file " + System.IO.Directory.GetCurrentDirectory() + "\\" + sManualFile);

    System.IO.TextWriter file = new System.IO.StreamWriter(sManualFile);

    ArrayList actions = Transaction.GetActions(stName, stProperties, false);
    Logger.log(Logger.DBG3,"LDAP Manual actions count " + actions.Count );
    for (int i = 0; i < actions.Count; i++)
    {
        bool bAttributes = false;
        sUserLine = Transaction.GetObjectName(actions[i].ToString());
        varArray = actions[i].ToString().Split(Transaction.delim1, StringSplitOptions.None);

        string sOperation = varArray[2].ToString();
        Logger.log(Logger.DBG3,"LDAP Manual Action " + actions[i] + " " + sOperation);

        if (sOperation.Equals("Create"))
        {
            bAttributes = true;
            if (sAction.Equals("undo"))
            {
                file.WriteLine("dn: " + Transaction.GetObjectName(actions[i].ToString()));
                file.WriteLine("changetype: delete");
                file.WriteLine("");
            }
            else
            {
                file.WriteLine("dn: " + Transaction.GetObjectName(actions[i].ToString()));
                file.WriteLine("changetype: add");
                sUserRequest = varArray[3];
                UserAttrArray = sUserRequest.Split(Transaction.delim2, StringSplitOptions.None);
                Logger.log(Logger.DBG3,"LDAP Manual User Line " + actions[i] + " this " + sUserRequest);
                for (int j = 0; j < UserAttrArray.Length; j++)
                {

                    string sNewAttribute = UserAttrArray[j].Substring(0, UserAttrArray[j].IndexOf('='));
                    string sNewAttributeValue = UserAttrArray[j].Substring(UserAttrArray[j].IndexOf('=') + 1);
               
                    Logger.log(Logger.DBG3,"LDAP Manual " + stName + " create " + sAction + " " + sUserLine + " => " + UserAttrArray[j]);

                    if (sUserRequest.Length > 0)
                    {
                        if (sNewAttribute.Equals("passwdTemplate"))
                        {
                            string passwd = Adapters.PasswdGen(sNewAttributeValue);
                            if (!sNewAttributeValue.Equals(""))
                            {
                                string ldapPassword;
                                string ldapAttribute;
                                if (stType.Equals("ADAM"))
                                {
                                    ldapPassword = "\"" + passwd + "\"";
                                    Byte[] bPassword = System.Text.Encoding.Unicode.GetBytes(ldapPassword);
                                    ldapPassword = System.Convert.ToBase64String(bPassword);
                                    ldapAttribute = "unicodePwd";
                                }
                                else {
                                    ldapPassword = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Adapters.GenerateSaltedSHA1(passwd)));
                                    ldapAttribute = "userPassword";
                                }
                                sPasswordLine = "dn: " + Transaction.GetObjectName(actions[i].ToString()) + "\nchangetype: modify\nreplace: " + ldapAttribute + "\n" + ldapAttribute + ":: ";
                                sPasswordLine = sPasswordLine + ldapPassword + "\n# password " + passwd + "\n-";
                            }
                        }
                        else if (htMetaIndex.Contains(sNewAttribute))
                        {
                            string stagingAttribute = htMetaIndex[sNewAttribute].ToString();
                            Logger.log(Logger.DBG4,"LDAP Manual UserLine attribute " + sNewAttribute + " staging attribute " + stagingAttribute);
                            if (stagingAttribute.Equals("dn"))
                            {
                                Logger.log(Logger.DBG3,"LDAP Manual skipped " + stagingAttribute);
                            }
                            else if (stagingAttribute.Equals("userAccountControl"))
                            {
                                file.WriteLine(stagingAttribute + ": 514");
                                if (sNewAttributeValue.Equals("Y"))
                                {
                                    if (Transaction.GetValueFromAttributes(( string)actions[i], "passwdTemplate").Length > 0)
                                    {
                                        sActiveLine = "dn: " + Transaction.GetObjectName(actions[i].ToString()) + "\nchangetype: modify\nreplace: " + stagingAttribute + "\n" + stagingAttribute + " : 512\n-";
                                    }
                                }
                            }
                            else
                            {
                                file.WriteLine(stagingAttribute + ": " + sNewAttributeValue);
                            }
                        }
                    }
                }

                string[] strObjectClassList = stProperties.stObjectClasses.Split(',');
                for (int j = 0; j < strObjectClassList.Length; j++)
                {
                    file.WriteLine("objectClass: " + strObjectClassList[j]);
                }

                file.WriteLine("");
                if (sPasswordLine.Length > 0)
                {
                    file.WriteLine(sPasswordLine);
                    file.WriteLine("");
                }
                if (sActiveLine.Length > 0)
                {
                    file.WriteLine(sActiveLine);
                    file.WriteLine("");
                } 

           }
                
        }
        else
        {
            if (sOperation.Equals("Update"))
            {
                string strValues = "";
                string sOldAttributes = "";
                string sTargetDN = "";
                bool bDNAttribute = true;

                if (sAction.Equals("undo"))
                {
                    sUserRequest = varArray[3];
                    sOldAttributes = varArray[4];
                    strValues = Adapters.GetDNContainer(Transaction.GetObjectName(actions[i].ToString()));
                    sTargetDN = Transaction.GetUndoObjectName(actions[i].ToString(), oSchema.strObjectName);
                }
                else
                {
                    sUserRequest = varArray[4];
                    sOldAttributes = varArray[3];
                    strValues = Adapters.GetDNContainer(Transaction.GetObjectName(actions[i].ToString()));
                    sTargetDN = Transaction.GetObjectName(actions[i].ToString());
                }
                Logger.log(Logger.DBG5,"LDAP Manual " + sUserRequest + " old values " + sOldAttributes);

                if (! sUserRequest.Equals(""))
                {
                    UserAttrArray = sUserRequest.Split(Transaction.delim2, StringSplitOptions.None);
                    Logger.log(Logger.DBG3,"LDAP Manual User Line " + actions[i] + " this " + sUserRequest);

                    for (int j = 0; j < UserAttrArray.Length; j++)
                    {
                        Logger.log(Logger.DBG4,"LDAP Manual update " + sUserLine + " " + UserAttrArray[j]);
                        string sNewAttribute = UserAttrArray[j].Substring(0, UserAttrArray[j].IndexOf('='));
                        string sNewAttributeValue = UserAttrArray[j].Substring(UserAttrArray[j].IndexOf('=') + 1);
                        string StagingAttribute = htMetaIndex[sNewAttribute].ToString();
                        Logger.log(Logger.DBG3,"LDAP Manual " + stName + " update " + sAction + " " + sUserLine + " => " + UserAttrArray[j]);

                        if (sUserRequest.Length != 0)  
                        {   
                            if (htMetaIndex.Contains (sNewAttribute))
                            {
                                if (StagingAttribute.Equals("dn", StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
                                if (StagingAttribute.Equals("cn", StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }
 
                                bAttributes = true;
                                if (bDNAttribute)
                                {
                                    file.WriteLine("dn: " + sTargetDN);
                                    file.WriteLine("changetype: modify");
                                    bDNAttribute = false;
                                }

                                Logger.log(Logger.DBG5,"LDAP Manual update Attribute " + sNewAttribute + " old value=" + Transaction.GetValueFromAttributes(sOldAttributes, sNewAttribute) + " new=" + sNewAttributeValue);
                                if (Transaction.GetValueFromAttributes(sOldAttributes, sNewAttribute).Length > 0)
                                {
                                    if (sNewAttributeValue.Length > 0)
                                    {
                                        file.WriteLine("replace: " + StagingAttribute);
                                    }
                                    else
                                    {
                                        file.WriteLine("delete: " + StagingAttribute);
                                    }
                                }
                                else
                                {
                                    file.WriteLine("add: " + StagingAttribute);
                                }

                                if (sNewAttributeValue.Length > 0)
                                {
                                    StagingAttribute = htMetaIndex[sNewAttribute].ToString();
                                    Logger.log(Logger.DBG3,"LDAP Manual UserLine attribute " + sNewAttribute + " staging attribute " + StagingAttribute);
                                    if (StagingAttribute.Equals("useraccountcontrol",StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (sNewAttributeValue.Equals("Y"))
                                        {
                                            file.WriteLine(StagingAttribute + ": 512");
                                        }
                                        else
                                        {
                                            file.WriteLine(StagingAttribute + ": 514");
                                        }  
                                    }
                                    else
                                    {
                                        file.WriteLine(StagingAttribute + ": " + sNewAttributeValue);
                                    }  
                                }
                                file.WriteLine("-");
                            }
                        }
                    }
                    if (bAttributes)
                    {
                        file.WriteLine("");
                    }
                }

                bAttributes = false;
                for (int j = 0; j < UserAttrArray.Length; j++)
                {
                    string sNewAttribute = UserAttrArray[j].Substring(0, UserAttrArray[j].IndexOf('='));
                    string sNewAttributeValue = UserAttrArray[j].Substring(UserAttrArray[j].IndexOf('=') + 1);
                    string StagingAttribute = htMetaIndex[sNewAttribute].ToString();
                    Logger.log(Logger.DBG4,"LDAP Manual update " + sUserLine + " " + UserAttrArray[j]);
                    if (StagingAttribute.Equals("dn", StringComparison.OrdinalIgnoreCase))
                    {
                        bAttributes = true;
                        file.WriteLine("dn: " + sTargetDN);
                        file.WriteLine("changetype: modrdn");
                        file.WriteLine("newrdn: " + Adapters.GetRDN(sNewAttributeValue));
                        file.WriteLine("deleteoldrdn: 1");
                        file.WriteLine("newSuperior: " + Adapters.GetDNContainer(sNewAttributeValue));
                    }
                    else if (StagingAttribute.Equals("cn", StringComparison.OrdinalIgnoreCase))
                    {
                        bAttributes = true;
                        file.WriteLine("dn: " + sTargetDN);
                        file.WriteLine("changetype: modrdn");
                        file.WriteLine("newrdn: " + sNewAttributeValue);
                        file.WriteLine("deleteoldrdn: 1");
                    }
                    else
                    {
                    }
                }
                if (bAttributes)
                {
                    file.WriteLine("");
                }
            }
        }
        if (varArray[2].Equals("Delete"))
        {
            string sRDN = sUserLine.Substring(0,sUserLine.IndexOf(','));
            string sContainer = sUserLine.Substring(sUserLine.IndexOf(',')+1);
                          
            if (sAction.Equals("undo"))
            {
                Logger.log(Logger.DBG5,"LDAP Manual delete " + sRDN + "," + stDeletedContainer + " " + sContainer + " " + sRDN);
                file.WriteLine("dn: " + sRDN + "," + stDeletedContainer);
                file.WriteLine("changetype: modrdn");
                file.WriteLine("newrdn: " + sRDN);
                file.WriteLine("deleteoldrdn: 1");
                file.WriteLine("newSuperior: " + sContainer);
            }
            else
            {
                Logger.log(Logger.DBG5,"LDAP Manual delete " + sUserLine + " " + sRDN + " " + stDeletedContainer);
                file.WriteLine("dn: " + sUserLine);
                file.WriteLine("changetype: modrdn");
                file.WriteLine("newrdn: " + sRDN);
                file.WriteLine("deleteoldrdn: 1");
                file.WriteLine("newSuperior: " + stDeletedContainer);
            }
            file.WriteLine("");
        }
    }

   file.Close();

   return 0;

}

public void MoveToNewParent(LdapConnection connection, String sNewDN, String sOldDN)
{
    String sContainerDN;
    String sNewRDN;

    sNewRDN = sNewDN.Substring(0, sNewDN.IndexOf(','));
    sContainerDN = sNewDN.Substring(sNewDN.IndexOf(',') + 1);
    Logger.log(Logger.DBG5,"LDAP MoveToNewParent " + sOldDN + " -> " + sNewRDN + "," + sContainerDN);
    ModifyDNRequest modifyDNRequest = new ModifyDNRequest(sOldDN,sContainerDN,sNewRDN);
    ModifyDNResponse modifyDNResponse = (ModifyDNResponse)connection.SendRequest(modifyDNRequest);
    Logger.log(Logger.DBG2,"LDAP MoveToNewParent " + sOldDN + " -> " + sNewRDN + "," + sContainerDN + modifyDNResponse.ResultCode);
    return;
}

public string GetMandatoryAttributes(AdapterPropertyValues stProperties, LdapConnection ldapConnection)
{
    string sMandatory = "";
    string sStrippedObjectClasses = Transaction.DeleteListFromList(stProperties.stObjectClasses, "top", ",");
    string objectClass;

    string[] attrsReturned;
    string[] ocArray = sStrippedObjectClasses.Split(',');
    try
    {
        // Get schema DN
        SearchRequest searchRequest2 = new SearchRequest(null, "(objectClass=*)", SearchScope.Base, "subschemasubentry");
        SearchResponse searchResponse2 = (SearchResponse)ldapConnection.SendRequest(searchRequest2);
        Object[] schemaDN = searchResponse2.Entries[0].Attributes["subschemasubentry"].GetValues(typeof(string));

        Logger.log(Logger.DBG3,"LDAP GetMandatoryAttributes subschemasubentry " + schemaDN[0].ToString());   

        // Search schema cn for ObjectClasses
        SearchRequest searchRequest = new SearchRequest(schemaDN[0].ToString(), "(objectClass=*)",
            SearchScope.Base, "objectclasses");
        SearchResponse searchResponse1 = (SearchResponse)ldapConnection.SendRequest(searchRequest);

        Logger.log(Logger.DBG3,"LDAP GetMandatoryAttributes cn=schema returns " + searchResponse1.Entries.Count + " objectClasses");

        Object[] ocClasses = searchResponse1.Entries[0].Attributes["objectclasses"].GetValues(typeof(string));
        for (int i = 0; i < ocArray.Length; i++)
        {
            for (int j=0; j < ocClasses.Length; j++)
            {
                if (ocClasses[j].ToString().Contains(" MUST ") && ocClasses[j].ToString().Contains("'" + ocArray[i] + "'"))
                {
                    Logger.log(Logger.DBG3,"LDAP GetMandatoryAttributes cn=schema entry " + j + " " + ocClasses[j].ToString());

                    int iSub = ocClasses[j].ToString().IndexOf(" MUST") + 5;
                    objectClass = ocClasses[j].ToString().Substring(iSub);
                    iSub = objectClass.IndexOf(" MAY");
                    if (iSub < 0)
                    {
                        iSub = objectClass.IndexOf(" X");
                        if (iSub < 0)
                        {
                            iSub = objectClass.Length;
                        }
                    }
                    objectClass = objectClass.Substring(0,iSub).Trim();
                    objectClass = objectClass.Replace("(","");
                    objectClass = objectClass.Replace(")","");
                    objectClass = objectClass.Replace("$ ","").Trim();
                    attrsReturned = objectClass.Split(' ');

                    for (int k = 0; k < attrsReturned.Length; k++)
                    {
                        if (attrsReturned[k].Equals("objectClass",StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if (sMandatory.Contains(attrsReturned[k]))
                        {
                            continue;
                        }
                        sMandatory = sMandatory + "," + attrsReturned[k];
                    }
                }
            }
        }

        if (sMandatory.Length > 0)
        {
            sMandatory = sMandatory.Substring(1);
            Logger.log(Logger.DBG3,"LDAP GetMandatoryAttributes " + sMandatory);
        }
        else
        {
            Logger.log(Logger.DBG3,"Warning: LDAP GetMandatoryAttributes " + stProperties.stObjectClasses + " have no mandatory attributes");
        }
    }

    catch (Exception e)
    {
        Logger.log(Logger.ERR,"Error: LDAP GetMandatoryAttributes " + e.Message);

        Logger.log(Logger.ERR,e.StackTrace);
        
        throw new CustomException("LDAP Load");
    }
    return sMandatory;
}

public AdapterPropertyValues PropertyInit()
{
    AdapterPropertyValues p = new AdapterPropertyValues();

    p = Adapters.PropertyInit(p);

    // extra properties 
    p.stCertificateTrust = "";
    p.stFilterValueDelim = ":";
    p.stObjectClasses = "";
    p.stPageSize = "100";
    p.stPasswordTemplate = "CvcnCvcc";
    p.stPasswordAlgorithm = "SHA";
    p.stSearchFilter = "(objectClass=Person)";
    p.stType = "";
    return p;
}

public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter, AdapterPropertyValues stProperties, int iProperty)
{
    if (stProperties.stType.Equals("ADAM",StringComparison.OrdinalIgnoreCase))
    {
        stProperties.stObjectClasses = "top,person,organizationalPerson,user";
    }
    else
    {
        stProperties.stObjectClasses = "top,person,organizationalPerson,inetOrgPerson";
    }

    return Adapters.PropertyLoad(sPropertyFile,sAdapter,stProperties,iProperty);
}

[Serializable]
private class CustomException : Exception
{
    public CustomException(string message): base(message)
    { }
}
}
}
