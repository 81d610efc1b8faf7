/*
 * Connects to a Windows machine's local account database through the ADSI WinNT provider, pulling
 * its users into a DataTable and pushing create, update and delete actions back to it. Extract
 * reads the schema into the shared index tables and turns each local user into a row through
 * ExtractAttribute and ExtractActiveAttribute. It also builds a member-to-groups map from each
 * local group, then drops rows whose account sits in the configured deleted group and fills
 * memberOf for the rest. Load walks a list of delimited actions, creating users, applying
 * attribute changes through LoadAttribute, and marking deletions by membership in the deleted
 * group. Both bracket their work with RemoteService(true) and RemoteService(false), which enable
 * and later restore the remote registry service using state kept on the instance between the two
 * calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.DirectoryServices;
using Microsoft.Win32;
using System.Management;
using System.ServiceProcess;
using System.Data;

namespace CALLABEX
{
    /// <summary>
    /// One instance keeps the schema indexes and the recorded service state across calls, so the
    /// RemoteService start and stop calls for a run have to be made on the same instance.
    /// </summary>
    public class WinLocal
    {
        /// <summary>
        /// Logged at the start of each Extract so the log shows which adapter version string was in
        /// use.
        /// </summary>
        public string
            strVersion = "1.4.10";

        /// <summary>
        /// Every failure path below logs the details itself and then throws this type with only a
        /// short label naming the method, so callers learn where it failed but must read the cause
        /// from the log.
        /// </summary>
        [Serializable]
        class CustomException : Exception
        {
            public CustomException(string message)
                : base(message)
            { }
        }

        /// <summary>
        /// All three tables compare keys without regard to case. Schema.ReadSchema fills
        /// htMetaIndex and htStagingIndex. htMetaIndex maps a metaverse attribute name to the WinNT
        /// property it reads from, or to an empty string when there is none. htStagingIndex is
        /// keyed by WinNT property name, and Load uses its value as the key for looking that
        /// property up in an action's attributes. htLookupValues is only handed to
        /// Transforms.Transform during extraction.
        /// </summary>
        public Hashtable
            htLookupValues = new Hashtable(StringComparer.InvariantCultureIgnoreCase),
            htMetaIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase),
            htStagingIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Both lists are replaced by the schema's own lists on each Extract, and alNoSync also on
        /// each Load, so the empty lists created here only matter before the first run.
        /// LoadAttribute skips any attribute named in alNoSync.
        /// </summary>
        public ArrayList
            alDelta = new ArrayList(),
            alNoSync = new ArrayList();

        /// <summary>
        /// Maps a member's name to the delimited list of local groups it belongs to and is cleared
        /// at the start of each Extract. It uses the default comparer, so unlike the tables above
        /// its keys are case-sensitive when rows are matched to it by accountName.
        /// </summary>
        private Hashtable
            htGroups = new Hashtable();
        /// <summary>
        /// Parsed schema shared by Extract, ExtractAttribute and Load. ExtractAttribute reads its
        /// evaluation rules, concatenation lists and unique-attribute set, so ReadSchema must have
        /// filled them first.
        /// </summary>
        public Schema
            oSchema = new Schema();

        /// <summary>
        /// These four public name properties are copied from oSchema in Extract. strActive picks
        /// the attribute that ExtractActiveAttribute converts, and strDisplayName picks the
        /// attribute ExtractAttribute logs with each record.
        /// </summary>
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
        /// <summary>
        /// Extract refuses to run when the schema gives an empty join attribute.
        /// </summary>
        public string strJoin
        {
            get;
            set;
        }
        /// <summary>
        /// strMode and strState remember the remote registry service's start mode and state as
        /// RemoteService(true) found them, so that RemoteService(false) can put them back.
        /// </summary>
        private string strMode
        {
            get;
            set;
        }
        private string strState
        {
            get;
            set;
        }

        //*******************************
        //Adapter.Extract
        //*******************************
        public int Extract(AdapterPropertyValues stProperties, ref DataTable dt, ref Hashtable htUniqueValues, ref Hashtable htUniqueAttributes)
        {
            // Returns the number of rows left in dt after deleted-group users are removed. count
            // rises for each user row that ExtractFilter keeps and falls for each row removed
            // afterwards. htUniqueAttributes is replaced by the schema's set, and htUniqueValues
            // collects values across rows for the duplicate checks.
            int
                count = 0, iReturn;
            string
                sSystem = stProperties.stName,
                sResource = stProperties.stResource, //could be resource or machine
                sAdmin = stProperties.stAdminAccount,
                sFilterAttribute = stProperties.stFilterAttribute,
                sSchema = stProperties.stSchema,
                sSchemaMode = stProperties.stLoadMode,
                sDelim = stProperties.stDelimList;
            DirectoryEntry
                deUser, deGroup;

            Logger.log(2, "WinLocal Version: " + strVersion);
            string
                sDomainPart = "",
                sMachinePart = "";

            // Sometime we get the domain separated with machine by . 
            if (sResource.Contains("."))
            {
                // With a dotted resource such as host.corp.example, sMachinePart becomes
                // .corp.example (everything from the first dot). sDomainPart first becomes
                // corp.example and, because that still has a dot, is cut to .example. For
                // host.corp the second part has no dot, so sDomainPart takes sMachinePart, .corp.
                // Both parts are later stripped from group paths.
                sMachinePart = sResource.Substring(sResource.IndexOf('.'));
                sDomainPart = sResource.Substring(sResource.IndexOf('.') + 1);
                sDomainPart = sDomainPart.Contains(".") ? sDomainPart.Substring(sDomainPart.IndexOf('.')) : sMachinePart;
            }

            Logger.log(3, "WinLocal Extract Domain Component " + sDomainPart + " " + sMachinePart);
            try
            {
                // ReadSchema fills htStagingIndex, htMetaIndex and the schema's lists. This must
                // happen before InitializeMeta prepares dt from htMetaIndex and before any row is
                // read.
                iReturn = oSchema.ReadSchema(sSchema, sSchemaMode, htStagingIndex, htMetaIndex);
                htUniqueAttributes = oSchema.htUniqueAttributes;
                strAccountName = oSchema.strAccountName;
                strActive = oSchema.strActive;
                strJoin = oSchema.strJoin;
                strDisplayName = oSchema.strDisplayName;
                alNoSync = oSchema.alNoSync;
                alDelta = oSchema.alDelta;
                Logger.log(2, "Winlocal Extract Schema length= " + iReturn + " of " + sSchema);

                Adapters.InitializeMeta(dt, htMetaIndex);

                /*** Set up what to filter in the Extract  ***/
                if (sFilterAttribute.Length > 0)
                {
                    // A filter attribute must name a metaverse attribute; an empty filter
                    // attribute skips this check.
                    if (!htMetaIndex.Contains(sFilterAttribute))
                    {
                        Logger.log(Logger.ERR, "Error: Winlocal Extract Filter attribute " + sFilterAttribute + " not in Metaverse");
                        throw new CustomException("WindowsLocal Extract");
                    }
                }

                // Group memberships from an earlier run must not carry into this one.
                htGroups.Clear();

                // An empty join attribute stops the run before any connection to the target is
                // made.
                if (strJoin.Equals(""))
                {
                    Logger.log(Logger.ERR, "Error: WindowsLocal Extract Schema " + sSchema + " has no join property");
                    throw new CustomException("WinLocal Extract");
                }

                // Enables and starts the remote registry service on the target if needed; the
                // matching RemoteService(false) after the row loop restores what was found here.
                RemoteService(stProperties, true);

                // With an admin account the bind uses its credentials; otherwise the current
                // process identity is used.
                if (sAdmin.Length > 0)
                {
                    deUser = new DirectoryEntry("WinNT://" + sResource, sAdmin, stProperties.stPasswd);
                }
                else
                {
                    deUser = new DirectoryEntry("WinNT://" + sResource);
                }
                // Users and groups are both children of the machine container. One pass builds
                // rows for users and the membership map for groups, so memberOf can only be filled
                // after the loop ends.
                foreach (DirectoryEntry child in deUser.Children)
                {
                    if (child.SchemaClassName.Equals("User"))
                    {
                        // Each A or G written to the console is a progress mark for a user, a
                        // group or a group member.
                        Console.Write("A");
                        Logger.log(5, "WinLocal Extract deUser1 " + child.SchemaClassName + " " + child.Name);
                        {
                            DataRow
                                drCurrent = dt.NewRow();
                            // The row is added to dt only when ExtractAttribute reports that the
                            // record passed the adapter filter.
                            if (ExtractAttribute(stProperties, child, ref drCurrent, ref htUniqueValues))
                            {
                                dt.Rows.Add(drCurrent);
                                count++;
                            }
                        }
                    }
                    if (child.SchemaClassName.Equals("Group"))
                    {
                        Console.Write("G");
                        Logger.log(5, "WinLocal Extract Group name " + child.Path);
                        if (sMachinePart.Length > 0)
                        {
                            // Strips the dotted parts worked out from the resource name out of the
                            // group's path before its members are read.
                            child.Path = child.Path.ToString().Replace(sMachinePart, "");
                            child.Path = child.Path.ToString().Replace(sDomainPart, "");
                        }
                        Logger.log(5, "WinLocal Extract Group name " + child.Path);
                        try
                        {
                            // The ADSI Members method returns a collection of member objects, and
                            // each is wrapped in a DirectoryEntry to read its path and name.
                            object members = child.Invoke("Members", null);

                            foreach (object member in (IEnumerable)members)
                            {
                                deGroup = new DirectoryEntry(member);
                                int iDelimIndex = deGroup.Path.ToString().Split('/').Length;

                                Logger.log(5, "WinLocal Extract Group member " + deGroup.Path + " " + iDelimIndex);
                                Console.Write("G");
                                if (iDelimIndex == 5) //***only child user not child machine with the same account name as group
                                {
                                    // A repeated member gets the new group joined onto its
                                    // existing list with sDelim, and the result is passed through
                                    // Transforms.SortList. A first membership stores the group
                                    // name alone.
                                    if (htGroups.Contains(deGroup.Name))
                                    {
                                        string
                                            groupString = htGroups[deGroup.Name].ToString() + sDelim + child.Properties["Name"].Value.ToString();
                                        htGroups[deGroup.Name] = Transforms.SortList(groupString, sDelim);
                                    }
                                    else
                                    {
                                        htGroups.Add(deGroup.Name, child.Properties["Name"].Value.ToString());
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A group whose members can't be read is logged and skipped;
                            // extraction carries on with the remaining children.
                            Logger.log(Logger.ERR, "Error: WinLocal Extract Group for " + child.Path + " " + e.Message);
                        }
                    }
                }
                Console.WriteLine();

                // Check to see if the user is in the Deleted Group, and if so we don't really want to extract them
                for (int i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    // Walking backwards keeps the remaining indexes valid when a row is removed.
                    // Rows whose account is in the deleted group are dropped and count is reduced.
                    // The rest get memberOf from htGroups when they belong to any group. The
                    // columns accountName and memberOf are used here by fixed name, so the schema
                    // must supply them.
                    DataRow
                        dr = dt.Rows[i];
                    if (!ExtractFilterDeleted(stProperties, htGroups, dr["accountName"].ToString(), true))
                    {
                        dt.Rows.Remove(dr);
                        count--;
                        continue;
                    }
                    if (htGroups.ContainsKey(dr["accountName"]))
                    {
                        Logger.log(5, "Winlocal Extract Groups User " + dr["accountName"] + " memberOf " + htGroups[dr["accountName"]]);
                        dr["memberOf"] = htGroups[dr["accountName"]];
                    }
                }
                // Restores the remote registry service to the mode and state recorded by the first
                // call.
                RemoteService(stProperties, false);
                return count;
            }
            catch (Exception e)
            {
                // Any failure above, including the CustomExceptions thrown earlier in this method,
                // is logged here and rethrown as a new CustomException.
                Logger.log(Logger.ERR, "Error: WinLocal Extract " + e.Message + " for " + sResource);
                Logger.log(2, e.StackTrace);
                throw new CustomException("WindowsLocal Extract");
            }
        }

        public bool ExtractAttribute(AdapterPropertyValues stProperties, DirectoryEntry deUser, ref DataRow dr, ref Hashtable htUniqueValues)
        {
            // Fills dr with one value per metaverse attribute in htMetaIndex, read from the user's
            // WinNT properties and passed through the schema transforms. It then runs
            // concatenation, the uniqueness check and the adapter filter. Returns the filter's
            // verdict, and Extract adds the row only when it is true. Any exception is logged with
            // the staging attribute being processed and rethrown as CustomException.
            string
                sStagingAttribute = "",
                sValue,
                sMetaAttribute,
                sMetaValue;
            bool
                bReturn = true;
            string[]
                sUniqueAttributes = new string[16];
            ArrayList
                alConcat = new ArrayList();
            string[]
                sTargets = new string[16];
            string
                sFilterAttribute = stProperties.stFilterAttribute,
                sFilterValue = stProperties.stFilterValue;
            string
                sSystem = stProperties.stName;

            try
            {
                foreach (DictionaryEntry sMetaMap in htMetaIndex)
                {
                    sMetaAttribute = sMetaMap.Key.ToString();
                    sStagingAttribute = htMetaIndex[sMetaAttribute].ToString();
                    sMetaValue = "";
                    // Attributes without a WinNT source are left empty, except resource, which is
                    // set to the system name.
                    if (sStagingAttribute == "")
                    {
                        if (sMetaAttribute.Equals("resource", StringComparison.OrdinalIgnoreCase))
                        {
                            sMetaValue = sSystem;
                        }
                    }
                    else if (!htStagingIndex.Contains(sStagingAttribute))
                    {
                        // A mapping to a property the staging index does not know is logged but
                        // not fatal; the attribute still goes through the transforms with an empty
                        // value.
                        Logger.log(Logger.ERR, "Error: Winlocal ExtractAttribute " + sStagingAttribute + " not found in Staging Index");
                    }
                    else
                    {
                        // A property the user does not have gives an empty value rather than an
                        // error.
                        if (deUser.Properties[sStagingAttribute].Count > 0)
                        {
                            sMetaValue = deUser.Properties[sStagingAttribute].Value.ToString();
                        }
                        if (sStagingAttribute == "lastlogin")
                        {
                            if (deUser.Properties["lastlogin"].Count > 0)
                            {
                                sValue = deUser.Properties["lastlogin"].Value.ToString();
                                Logger.log(5, "WinLocal ExtractAttribute lastlogin date " + sValue);

                                // For lastlogin only the text before the first space is kept,
                                // which drops the time part. Values of four characters or fewer
                                // stay as read above.
                                if (sValue.Length > 4)
                                {
                                    sMetaValue = sValue.Substring(0, sValue.IndexOf(' '));
                                }
                            }
                        }

                        // Win Local Password Age is PasswordAge, which is number of seconds ago password was changed
                        // CALLABEX PasswordModified is a string date
                        else if (sStagingAttribute == "PasswordAge")
                        {
                            if (deUser.Properties["PasswordAge"].Count > 0)
                            {
                                sValue = deUser.Properties["PasswordAge"].Value.ToString();
                                Logger.log(5, "WinLocal ExtractAttribute process PasswordAge secs " + sValue);
                                if (sValue.Length > 0)
                                {
                                    // PasswordAge is in seconds, and dividing by 24 and then by
                                    // 3600 truncates toward zero to whole days. For 259200 seconds
                                    // tempInt is -3, giving the date three days before today;
                                    // 90000 seconds gives -1, one day back. A non-numeric value
                                    // makes int.Parse throw, which the catch below reports.
                                    int tempInt = -int.Parse(sValue) / 24 / 3600;
                                    DateTime dateTemp = DateTime.Today;
                                    dateTemp = dateTemp.AddDays(tempInt);
                                    // The result is formatted with the current culture's short
                                    // date pattern.
                                    sMetaValue = dateTemp.ToShortDateString();
                                }
                            }
                        }
                    }
                    // The active conversion runs before the schema transforms, so evaluation rules
                    // see Y or N rather than the raw flags.
                    sMetaValue = ExtractActiveAttribute(sMetaAttribute, sMetaValue);
                    // Transform receives the schema's evaluation rules, the lookup table and the
                    // first list delimiter, and its result is what lands in the row.
                    sMetaValue = Transforms.Transform(oSchema.htEvaluate, sMetaAttribute, sMetaValue, htLookupValues, Transaction.delimList[0]);
                    {
                        // Column names must match the htMetaIndex keys, since the DataRow indexer
                        // throws for a column that does not exist.
                        dr[sMetaAttribute] = sMetaValue;
                    }
                }

                // Concatenate is for properties of schema that concatenate together
                {
                    // if concat needed, can do this anytime after the properties are done, ignoring order, just need them all done
                    Transforms.Concatenate(oSchema.liConcat, oSchema.htConcat, dr);
                    // need to run this after each record extract to look for duplicates
                    Transforms.CheckUniqueAttributes(htUniqueValues, oSchema.htUniqueAttributes, dr);
                    // The filter runs last, so it sees the concatenated values as well; its result
                    // becomes the return value.
                    bReturn = Adapters.ExtractFilter(stProperties, dr);
                }

                if (bReturn)
                {
                    // strDisplayName is looked up in htMetaIndex to get the WinNT property whose
                    // first value names the user in the log, and this only affects logging. If
                    // strDisplayName is not a key, the Hashtable returns null and ToString throws,
                    // which the catch turns into CustomException.
                    if (deUser.Properties.Contains(htMetaIndex[strDisplayName].ToString()))
                    {

                        Logger.log(4, "WinLocal ExtractAttribute Added " + deUser.Properties[htMetaIndex[strDisplayName].ToString()][0] + "\n");
                    }
                    else
                    {
                        Logger.log(2, "WinLocal ExtractAttribute. Record has no displayName Modifier defined in the Schema\n");
                    }
                }
                else
                {
                    if (deUser.Properties.Contains(htMetaIndex[strDisplayName].ToString()))
                    {
                        Logger.log(4, "WinLocal ExtractAttribute Skipped ..... " + deUser.Properties[htMetaIndex[strDisplayName].ToString()][0] + "\n");
                    }
                    else
                    {
                        Logger.log(4, "WinLocal ExtractAttribute Skipped. Record has no displayName Modifier defined in the Schema\n");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.log(Logger.ERR, "Error: WinLocal ExtractAttribute " + e.Message + " for " + sStagingAttribute);
                Logger.log(2, e.StackTrace);
                Logger.log(2, "");
                throw new CustomException("WinLocal ExtractAttribute");
            }
            return bReturn;
        }

        string ExtractActiveAttribute(string sMetaAttribute, string sMetaValue)
        {
            // Only the attribute named by strActive is converted. Its value is the UserFlags
            // number, and bit 0x2 is the account-disabled flag: 513 & 2 is 0, giving Y, and 515 &
            // 2 is 2, giving N. Other attributes pass through unchanged. An empty or non-numeric
            // value makes Convert.ToInt32 throw.
            string
                sReturn = sMetaValue;
            if (sMetaAttribute.Equals(strActive, StringComparison.OrdinalIgnoreCase))
            {
                int
                    iUserFlags = Convert.ToInt32(sMetaValue) & 2;
                if (iUserFlags == 0)
                {
                    sReturn = "Y";
                }
                else
                {
                    sReturn = "N";
                }
            }
            return sReturn;
        }
        // This looks for a AD Group called Deleted, if the user is in this group then they are not extracted 
        // and down the road will be Delted from downstream System
        private bool ExtractFilterDeleted(AdapterPropertyValues stProperties, Hashtable htGroups, string sAccount, bool bCommit)
        {
            // Returns bCommit unless a deleted group is configured and the account's group list
            // contains that name. The test is a substring match on the delimited list, so it also
            // matches any group whose name contains the deleted group's name. Load's Delete action
            // puts users into this same group, so deleted users drop out of later extracts.
            string
                sFilterValue = stProperties.stDeleted;
            bool
                returnBool = bCommit;
            if (string.IsNullOrEmpty(sFilterValue))
            {
                // Do Nothing
            }
            else if (htGroups.Contains(sAccount) && htGroups[sAccount].ToString().Contains(sFilterValue))
            {
                returnBool = false;
                Logger.log(4, "Winlocal ExtractFilterDeleted " + sAccount + " member of " + sFilterValue);
            }
            return returnBool;
        }

        //*************************************
        //WinLocal.Load User attribute updates except Name
        //*************************************
        public int LoadAttribute(AdapterPropertyValues stProperties, DirectoryEntry deUser, string sUserLine)
        {

            // Applies a line of meta=value pairs separated by Transaction.delim2[0] to one user.
            // Attribute Puts and the deferred rename are committed together at the end, and deUser
            // is closed before returning. Always returns 0. Group membership failures are caught
            // per group; other failures propagate to the caller.
            string
                memberName,
                sAttribute,
                sValue,
                sMeta,
                sNewName = "";
            int
                uAccount;
            string
                sGroup = stProperties.stResource,
                sSystem = stProperties.stName,
                sAdmin = stProperties.stAdminAccount;
            // Group Add and Remove take the user's ADsPath, rewritten here with the system name in
            // place of the resource name.
            string
                sThisUser = deUser.Path.ToString().Replace(sGroup, sSystem);
            Logger.log(5, "WinLocal LoadAttribute User " + sThisUser);
            // A trailing delimiter lets every pass, including the last pair, cut at the next
            // delimiter. For a=1 and b=2 joined by the delimiter, the first pass reads a=1 and
            // leaves b=2 plus the delimiter. The second pass reads b=2 and leaves an empty string,
            // which ends the loop.
            sUserLine += Transaction.delim2[0];
            while (sUserLine.Length > 0)
            {
                sAttribute = sUserLine.Substring(0, sUserLine.IndexOf(Transaction.delim2[0]));
                // The name is the text before the first '=' and the value is everything after it,
                // so a value may itself contain '='.
                sMeta = sAttribute.Substring(0, sAttribute.IndexOf('='));
                sValue = sAttribute.Substring(sAttribute.IndexOf('=') + 1);
                sUserLine = sUserLine.Substring(sUserLine.IndexOf(Transaction.delim2[0]) + Transaction.delim2[0].Length);

                // Attributes the schema marks as not synchronised are ignored.
                if (alNoSync.Contains(sMeta))
                {
                    continue;
                }
                if (sMeta.Equals("memberAdd", StringComparison.OrdinalIgnoreCase) || sMeta.Equals("memberDel", StringComparison.OrdinalIgnoreCase))
                {
                    memberName = "";
                    // The value lists group names separated by Transaction.delimList[0]. A
                    // trailing delimiter is added, each pass takes the name before the next
                    // delimiter, and the increment then drops that name and its delimiter.
                    for (string group = sValue + Transaction.delimList[0];
                        group.Length > Transaction.delimList.Length; //haves trailing delim char so one char less than space
                        group = group.Substring(group.IndexOf(Transaction.delimList[0]) + Transaction.delimList[0].Length))
                    {
                        // Each group is handled on its own: a failure is logged and the loop moves
                        // on to the next group.
                        try
                        {
                            memberName = group.Substring(0, group.IndexOf(Transaction.delimList[0]));
                            DirectoryEntry dEntry;
                            string sThisGroup = string.Format("WinNT://{0}/{1},group", sGroup, memberName);

                            Logger.log(5, "Winlocal LoadAttribute Group member " + sThisUser + " of " + sThisGroup);
                            if (sAdmin.Length > 0)
                            {
                                dEntry = new DirectoryEntry(sThisGroup, sAdmin, stProperties.stPasswd);
                            }
                            else
                            {
                                dEntry = new DirectoryEntry(sThisGroup);
                            }
                            if (sMeta.Equals("memberAdd", StringComparison.OrdinalIgnoreCase))
                            {
                                // Add and Remove are ADSI group methods that take the member's
                                // path; the change is committed on the group entry right after.
                                dEntry.Invoke("Add", sThisUser);
                            }
                            else if (sMeta.Equals("memberDel", StringComparison.OrdinalIgnoreCase))
                            {
                                dEntry.Invoke("Remove", sThisUser);
                            }
                            dEntry.CommitChanges();
                            dEntry.Close();
                        }
                        catch (Exception e)
                        {
                            Logger.log(Logger.ERR, "Error: WinLocal LoadAttribute MemberAdd/Del " + memberName + " Message: " + e.Message);
                            Logger.log(2, e.StackTrace);
                        }
                    }
                    continue;
                }

                // memberOf is never written. Only memberAdd and memberDel change membership, so a
                // memberOf entry is logged as an error and skipped.
                if (sMeta.Equals("memberOf", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.log(Logger.ERR, "Error: WinLocal LoadAttribute MemberOf " + sValue + " failed for " + deUser.Name);
                    continue;
                }
                // passwdTemplate only drives password generation in Load and is not written to the
                // user.
                if (sMeta.Equals("passwdTemplate", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (htMetaIndex.ContainsKey(sMeta))
                {
                    sAttribute = htMetaIndex[sMeta].ToString();
                    Logger.log(3, "WinLocal LoadAttribute " + sAttribute + " = " + sValue);
                    // Metaverse attributes with no WinNT property are accepted and ignored.
                    if (sAttribute.Equals(""))
                    {
                    }
                    else if (sAttribute.Equals("UserFlags", StringComparison.OrdinalIgnoreCase))
                    {

                        // UserFlags is read from the account, and only bit 0x2 (disabled) is meant
                        // to change: N sets it and any other value clears it. 513 with N becomes
                        // 515, and 515 with Y becomes 513. The mask 0x1FFFFFD also clears every
                        // bit above the 25 it covers.
                        uAccount = Convert.ToInt32(deUser.Properties["UserFlags"].Value.ToString());
                        if (sValue.Equals("N"))
                        {
                            uAccount |= 0x0002;
                        }
                        else
                        {
                            uAccount &= 0x1FFFFFD;
                        }

                        deUser.Invoke("Put", sAttribute, uAccount);
                    }
                    else
                    if (sAttribute.Equals("name", StringComparison.OrdinalIgnoreCase))
                    {
                        // A rename is held until all other Puts are done and is applied just
                        // before the final commit.
                        sNewName = sValue;
                    }
                    else
                    {
                        Logger.log(3, "WinLocal LoadAttribute " + sAttribute + " = " + sValue);
                        deUser.Invoke("Put", sAttribute, sValue);
                    }
                }
                else
                {
                    // An unknown attribute is logged and skipped, and the rest of the line is
                    // still applied.
                    Logger.log(Logger.ERR, "Error: WinLocal LoadAttribute schema does not contain " + sMeta);
                    sAttribute = "";
                }
            }
            if (sNewName.Length > 0)
            {
                deUser.Rename(sNewName);
            }
            // One commit writes every Put made above together with the rename.
            deUser.CommitChanges();

            deUser.Close();
            return 0;
        }

        //*******************************
        //Adapter.Load
        //*******************************
        public ArrayList
			Load(AdapterPropertyValues stProperties, ArrayList aAction, string sAction, CALLABEXMessage oMess, string sManagerMailAttribute)
        {
            // Applies each action in aAction and returns result lines: audit lines for actions
            // done and error lines for failed creates and deletes; failed updates are only logged.
            // Each action is split on Transaction.delim1. Element 2 is Create, Update or Delete,
            // element 3 holds the attributes (original values for an undo) and element 4 the new
            // values. An sAction of undo reverses each action. A negative ReadSchema result aborts
            // before any connection is made.
            int iReturn;
            string
                sResourceName,
                sNewPasswd,
                sValue,
                sNode,
                sAttributes;
            ArrayList
                alExecute = new ArrayList();
            string
                sGroup = stProperties.stResource,
                sSystem = stProperties.stName,
                sAdmin = stProperties.stAdminAccount,
                sPasswd = stProperties.stPasswd,
                sSchema = stProperties.stSchema;
            string[]
                sTransaction = new string[2],
                sResource = new string[2];
            DirectoryEntry
                deTemp;

            //htLookupValues is not needed here, only for Extract
            //htConcat is not needed here, only for Extract	  

            iReturn = oSchema.ReadSchema(sSchema, "", htStagingIndex, htMetaIndex);
            alNoSync = oSchema.alNoSync;
            if (iReturn < 0)
            {
                throw new CustomException("WinLocal Load");
            }

            // The remote registry service is started once for the whole batch and restored after
            // the last action.
            RemoteService(stProperties, true);
            for (int action = 0; action < aAction.Count; action++)
            {
                sTransaction = aAction[action].ToString().Split(Transaction.delim1, StringSplitOptions.None);
                sResourceName = Transaction.GetResourceName(aAction[action].ToString());
                string
                    sGroupName = Transaction.GetObjectName(aAction[action].ToString());

                if (sTransaction[2].Equals("Create"))
                {
                    // Undo of a create finds the account by name in the machine container and
                    // removes it, and the action ends here either way. Here undo is compared
                    // case-sensitively, unlike in the Update branch.
                    if (sAction.Equals("undo"))
                    {
                        Logger.log(Logger.ERR, "Winlocal Load " + sResourceName + " Create Undo " + sGroupName);
                        try
                        {
                            Logger.log(3, "WinLocal Load " + sResourceName + " Create Undo UserContainer = " + sGroupName);
                            if (sAdmin.Length > 0)
                            {
                                deTemp = new DirectoryEntry("WinNT://" + sGroup, sAdmin, sPasswd);
                            }
                            else
                            {
                                deTemp = new DirectoryEntry("WinNT://" + sGroup);
                            }
                            DirectoryEntries
                                entries = deTemp.Children;
                            DirectoryEntry
                                child = entries.Find(sGroupName);
                            entries.Remove(child);

                            child.Close();
                            Transaction.Audit("Winlocal Load " + sResourceName + " Create Undo " + sGroupName);
                            alExecute.Add("Winlocal Load " + sResourceName + " Create Undo " + sGroupName);
                            deTemp.Close();
                        }
                        catch (Exception e)
                        {
                            Logger.log(Logger.ERR, "Error: WinLocal Load " + sResourceName + " failed to undo " + sGroupName);
                            Logger.log(3, e.ToString());
                            Logger.log(2, e.StackTrace);
                        }
                        continue;
                    }

                    sAttributes = sTransaction[3];
                    // The password comes from the action's passwdTemplate value through
                    // Adapters.PasswdGen. It is set on the new account and later passed on in the
                    // notification.
                    sNewPasswd = Adapters.PasswdGen(Transaction.GetValueFromAttributes(sAttributes, "passwdTemplate"));

                    Logger.log(Logger.ERR, "Winlocal Load " + sResourceName + " Create " + sGroupName);
                    try
                    {
                        DirectoryEntry
                            deUser;
                        if (sAdmin.Length > 0)
                        {
                            deUser = new DirectoryEntry("WinNT://" + sGroup, sAdmin, sPasswd);
                        }
                        else
                        {
                            deUser = new DirectoryEntry("WinNT://" + sGroup);
                        }
                        DirectoryEntry
                            newUser = deUser.Children.Add(sGroupName, "user");
                        // Need to Set password the user, otherwise the system can not create the user with no password - so use the password passed through
                        newUser.Invoke("SetPassword", sNewPasswd);

                        // htStagingIndex gives the attribute name under which the action carries
                        // Description and FullName. The schema must map both, because a missing
                        // entry makes ToString throw and the create is reported as failed.
                        sNode = htStagingIndex["Description"].ToString();
                        sValue = Transaction.GetValueFromAttributes(sAttributes, sNode);
                        newUser.Properties["Description"].Value = sValue;
                        sNode = htStagingIndex["FullName"].ToString();
                        sValue = Transaction.GetValueFromAttributes(sAttributes, sNode);
                        newUser.Properties["FullName"].Value = sValue;
                        // The first commit creates the account, so LoadAttribute can then set its
                        // properties and group memberships on an existing object.
                        newUser.CommitChanges();
                        Logger.log(4, "WinLocal Load " + sResource[0] + " Create Commited User " + sGroupName);

                        // LoadAttribute applies every attribute of the action, including memberAdd
                        // groups, and commits them.
                        LoadAttribute(stProperties, newUser, sAttributes);
                        // PasswordExpired = 1 makes the user change the generated password at next
                        // logon. It is set and committed after LoadAttribute's commit.
                        newUser.Properties["PasswordExpired"].Value = 1;
                        newUser.CommitChanges();

                        Transaction.Audit("WinLocal Load " + sResourceName + " Create Commited User " + sGroupName);
                        alExecute.Add("WinLocal Load " + sResourceName + " Create Commited User " + sGroupName);
                        newUser.Close();
                        deUser.Close();
                    }
                    catch (Exception e)
                    {
                        Logger.log(Logger.ERR, "Error: WinLocal Load " + sResourceName + " Create " + e.Message + " for " + sGroupName);
                        Logger.log(3, e.ToString());
                        Logger.log(3, e.StackTrace);
                        alExecute.Add("Error: WinLocal Load " + sResourceName + " Create " + e.Message + " for " + sGroupName);
                        // A failed create skips the notification, so no password is sent for an
                        // account that was not made.
                        continue;
                    }
                    try
                    {
                        // The notification carries the whole action plus passwd= and the generated
                        // password, addressed from the value of sManagerMailAttribute. A failure
                        // here is only logged, and the create stands.
                        oMess.CreateMessage(aAction[action].ToString() + Transaction.delim2[0] + "passwd=" + sNewPasswd, "", Transaction.GetValueFromAction(aAction[action].ToString(), sManagerMailAttribute));
                    }
                    catch (Exception e)
                    {
                        Logger.log(Logger.ERR, "Error: WinLocal Load " + sResource[0] + " Create " + e.Message);
                        Logger.log(3, e.ToString());
                        Logger.log(3, e.StackTrace);
                    }
                }

                if (sTransaction[2].Equals("Update"))
                {
                    if (sAction.Equals("undo", StringComparison.OrdinalIgnoreCase))
                    {
                        // On undo the original values in element 3 are written back. If the
                        // forward update renamed the account, the accountName in element 4 is
                        // where the account now lives, so that name is bound.
                        sAttributes = sTransaction[3]; //sOriginalValues
                        if (sTransaction[4].Contains("accountName="))
                        {
                            sGroupName = Transaction.GetValueFromAttributes(sTransaction[4], "accountName");
                        }
                    }
                    else
                    {
                        sAttributes = sTransaction[4];
                    }
                    // An update with no attributes binds nothing and leaves no result line.
                    if (sAttributes.Length > 0)
                    {
                        try
                        {
                            string sUserName = string.Format("WinNT://{0}/{1},user", sGroup, sGroupName);
                            Logger.log(5, "Winlocal Load User connect " + sUserName);
                            DirectoryEntry
                                deUser;
                            if (sAdmin.Length > 0)
                            {
                                deUser = new DirectoryEntry(sUserName, sAdmin, sPasswd);
                            }
                            else
                            {
                                deUser = new DirectoryEntry(sUserName);
                            }
                            LoadAttribute(stProperties, deUser, sAttributes);
                            Logger.log(Logger.ERR, "WinLocal Load " + sResourceName + " Update " + sGroupName + " => " + sAttributes);
                            Transaction.Audit("WinLocal Load " + sResourceName + " Update " + sGroupName + " => " + sAttributes);
                            alExecute.Add("WinLocal Load " + sResourceName + " Update " + sGroupName + " => " + sAttributes);
                            deUser.Close();
                        }
                        catch (Exception e)
                        {
                            // A failed update is logged but adds no line to the result list.
                            Logger.log(Logger.ERR, "Error: WinLocal Load " + sResourceName + " Update of " + sGroupName + " Failed: " + e.Message + " for " + sGroupName);
                            Logger.log(2, e.StackTrace);
                        }
                    }
                }
                if (sTransaction[2].Equals("Delete"))
                {
                    try
                    {
                        // Delete never removes the account. It adds the user to the stDeleted
                        // group, which ExtractFilterDeleted then uses to leave the user out of
                        // later extracts; undo removes that membership.
                        string sDeletedGroup = stProperties.stDeleted;
                        if (sDeletedGroup.Length == 0)
                        {
                            Logger.log(Logger.ERR, "Error: Delete of " + sGroupName + " when no DeletedGroup property defined");
                            // Without a deleted group, Load returns at once with the lines
                            // gathered so far, and later actions in the batch are not processed.
                            return alExecute;
                        }
                        else
                        {
                            DirectoryEntry
                                deTempGroup;
                            DirectoryEntry
                                dEntry = null;
                            string sThisGroup = string.Format("WinNT://{0}/{1},group", sGroup, sDeletedGroup);
                            if (sAdmin.Length > 0)
                            {
                                dEntry = new DirectoryEntry("WinNT://" + sGroup, sAdmin, sPasswd);
                                deTempGroup = new DirectoryEntry(sThisGroup, sAdmin, sPasswd);
                            }
                            else
                            {
                                dEntry = new DirectoryEntry("WinNT://" + sGroup);
                                deTempGroup = new DirectoryEntry(sThisGroup);
                            }
                            // Children.Find looks up the account by name under the machine
                            // container. Its path, rewritten as in LoadAttribute, becomes the
                            // member path for the group call.
                            DirectoryEntry
                                deTempUser = dEntry.Children.Find(sGroupName);
                            string sThisUser = deTempUser.Path.ToString().Replace(sGroup, sSystem);
                            Logger.log(5, "Winlocal LoadAttribute Group member " + sThisUser + " of " + sThisGroup);
                            if (sAction.Equals("undo"))
                            {
                                Logger.log(Logger.ERR, "WinLocal Load " + sResourceName + " Delete Undo " + sGroupName);
                                deTempGroup.Invoke("Remove", sThisUser);
                                Transaction.Audit("WinLocal Load " + sResourceName + " Delete Undo " + sGroupName);
                                alExecute.Add("WinLocal Load " + sResourceName + " Delete Undo " + sGroupName);
                            }
                            else
                            {
                                Logger.log(Logger.ERR, "WinLocal Load " + sResourceName + " Delete " + sGroupName);
                                deTempGroup.Invoke("Add", sThisUser);
                                Transaction.Audit("WinLocal Load " + sResourceName + " Delete " + sGroupName);
                                alExecute.Add("WinLocal Load " + sResourceName + " Delete " + sGroupName);
                            }
                            dEntry.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed delete is logged and recorded in the result list, and the loop
                        // continues with the next action.
                        Logger.log(Logger.ERR, "Error: WinLocal Load Delete " + e.Message + " for " + sGroupName);
                        Logger.log(2, e.ToString());
                        Logger.log(3, e.StackTrace);
                        alExecute.Add("Error: WinLocal Load Delete " + e.Message + " for " + sGroupName);
                    }
                }
            }
            RemoteService(stProperties, false);
            return alExecute;
        }

        //*************************************
        //WinLocal.PropertyInit
        //*************************************
        public AdapterPropertyValues
			PropertyInit()
        {
            // Starts from the shared Adapters defaults and overrides four for local accounts. 512
            // is the normal-account UserFlags value, extraction runs in single mode, filter values
            // are split on ':', and new passwords use the template string given here.
            AdapterPropertyValues
                stReturn = new AdapterPropertyValues();
            stReturn = Adapters.PropertyInit(stReturn);
            stReturn.stAccountControlTemplate = "512";
            stReturn.stExtractMode = "single";
            stReturn.stFilterValueDelim = ":";
            stReturn.stPasswordTemplate = "CvcnCvcc";
            return stReturn;
        }

        //*************************************
        //WinLocal.PropertyLoad
        //*************************************
        public AdapterPropertyValues
			PropertyLoad(string sPropertyFile,
                string sAdapter, AdapterPropertyValues stProperties, int iProperty)
        {
            // Delegates to Adapters.PropertyLoad. Any failure is logged and rethrown as
            // CustomException, so the original exception survives only in the log.
            try
            {
                return Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
            }
            catch (Exception e)
            {
                Logger.log(Logger.ERR, "Error: Winlocal PropertyLoad " + e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("WinLocal PropertyLoad");
            }
        }

        //*************************************
        //WinLocal.RemoteService
        //*************************************
        public int RemoteService(AdapterPropertyValues stProperties, bool bStart)
        {
            // Connects over WMI to root\CIMv2 on the resource, with the admin credentials when
            // given, and looks up the RemoteRegistry service. With bStart true it records the
            // service's start mode and state, sets a disabled service to Manual and starts a
            // stopped one. With bStart false it uses the recorded values to undo those changes, so
            // it must follow a true call on the same instance. Failures are logged and rethrown as
            // CustomException; otherwise it returns 0.
            string
                sResource = stProperties.stResource,
                sAdmin = stProperties.stAdminAccount;
            try
            {
                ConnectionOptions options = new ConnectionOptions();
                if (sAdmin.Length > 0)
                {
                    options.Username = sAdmin;
                    options.Password = stProperties.stPasswd;
                }
                ManagementScope scope = new ManagementScope("\\\\" + sResource + "\\root\\CIMv2", options);
                scope.Connect();
                ObjectQuery query = new ObjectQuery("Select * from Win32_Service where Name = 'RemoteRegistry'");

                ManagementObjectSearcher objMOS = new ManagementObjectSearcher(scope, query);
                foreach (ManagementObject svc in objMOS.Get())
                {
                    Logger.log(3, "Winlocal RemoteService System " + sResource + " remoteRegistry Start Mode " + svc.GetPropertyValue("startMode"));
                    Logger.log(3, "Winlocal RemoteService System " + sResource + " remoteRegistry Service State " + svc.GetPropertyValue("state"));
                    if (bStart)
                    {
                        strMode = svc.GetPropertyValue("startMode").ToString();
                        strState = svc.GetPropertyValue("state").ToString();
                        if (strMode.Equals("Disabled"))
                        {
                            object[] parmsx = { "Manual" };
                            svc.InvokeMethod("ChangeStartMode", parmsx);
                        }
                        if (strState.Equals("Stopped"))
                        {
                            ManagementBaseObject outParams = svc.InvokeMethod("StartService", null, null);
                            // ReturnValue is the status code returned by the Win32_Service method,
                            // logged as is.
                            Logger.log(2, "Winlocal RemoteService Start Service return status " + outParams["ReturnValue"].ToString());
                        }
                    }
                    else
                    {
                        // Mode and state here are the values recorded at start, not the current
                        // ones. Disabled is restored only if the service was disabled then, and it
                        // is stopped only if it was stopped then.
                        if (strMode.Equals("Disabled"))
                        {
                            object[] parmsx = { "Disabled" };
                            svc.InvokeMethod("ChangeStartMode", parmsx);
                        }
                        if (strState.Equals("Stopped"))
                        {
                            ManagementBaseObject outParams = svc.InvokeMethod("StopService", null, null);
                            Logger.log(2, "Winlocal RemoteService Stop Service return status " + outParams["ReturnValue"].ToString());
                        }
                    }

                }
            }
            catch (Exception e)
            {
                Logger.log(Logger.ERR, "Error: WinLocal RemoteService " + e.Message + " for " + sResource);
                Logger.log(2, e.StackTrace);
                Logger.log(2, "");
                throw new CustomException("WinLocal RemoteService");

            }
            return 0;
        }
        //******************************
        //WinLocal.StartService
        //******************************
        public int StartService(string serviceName, string strServer)
        {
            // Reads the named service's status on strServer through ServiceController and writes
            // it to the console. It makes no start call and returns 0 unless reading the status
            // fails, in which case the failure is logged and rethrown as CustomException.
            ServiceController sc = new ServiceController(serviceName, strServer);
            try
            {
                string scSts = sc.Status.ToString();
                Console.WriteLine("Service " + serviceName + " status " + scSts);
            }
            catch (Exception e)
            {
                Logger.log(Logger.ERR, "Error: Winlocal StartService " + e.Message + " for " + serviceName);
                Logger.log(2, e.StackTrace);
                Logger.log(2, "");
                throw new CustomException("Winlocal StartService " + e.Message + " for " + serviceName);
            }
            return 0;
        }
    } //end public class WinLocal

} //end namespace CALLABEX
