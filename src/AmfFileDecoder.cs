/*
 * Opens a saved file, copies its bytes into memory and passes them to FluorineFx to read one AMF
 * message. It then treats the content of the first body as a keyed object and extracts the fields
 * selected by binType. Within a record, fields are joined with commas, and records or single
 * values are separated by "///". Type 12 also puts the inn's last refresh time and a "$" in front.
 * FileToStream closes the file before parsing begins, and any exception ends parsing and is passed
 * on to the caller.
 */
using System;
using FluorineFx.IO;
using FluorineFx;
using System.IO;

namespace testAMF
{
    /// <summary>
    /// 解析AMF的类
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class AmfFileDecoder
    {
        /// <summary>
        /// AMF解码接口
        /// </summary>
        /// <param name="fileName">需要解码的buffer文件</param>
        /// <param name="binType">
        /// 需要解码的协议类型
        /// </param>
        /// <returns>需要的信息，以///分布的String类型</returns>
        [System.Runtime.InteropServices.ComVisible(true)]
        public string AMFDecode(string fileName, int binType)
        {
            // Starts empty, so a message with no bodies or an unrecognised binType such as 6
            // returns an empty string.
            string strContent = "";
            // The outer catch covers file opening, deserialization and every branch. It passes
            // the exception on, so the caller is never handed partial text as a result.
            try
            {
                AMFDeserializer deserializer = new AMFDeserializer(FileToStream(fileName));
                AMFMessage message = deserializer.ReadAMFMessage();
                if (message.BodyCount > 0)
                {
                    AMFBody body = message.Bodies[0];
                    object messageContent = body.Content;
                    // The body content is read as an ASObject keyed by field name. If it is some
                    // other type, the cast yields null.
                    ASObject messageObj = messageContent as ASObject;
                    //校验key
                    if (binType == 1)
                    {
                        string secretKey = "";
                        // A missing or unreadable secretKey is tolerated: the inner catch leaves
                        // it empty and parsing continues with the city level and authSecret.
                        try
                        {
                            secretKey = Convert.ToString(messageObj["secretKey"]);
                        }
                        catch (System.Exception)
                        {
                        }
                        ASObject mainCityClient = messageObj["mainCity"] as ASObject;
                        string level = Convert.ToString(mainCityClient["level"]);
                        string authSecret = Convert.ToString(messageObj["authSecret"]);
                        // The result is exactly three fields, secretKey///level///authSecret, with
                        // no trailing separator. For example, a key K, level 3 and secret A give
                        // "K///3///A".
                        strContent += secretKey + "///";
                        strContent += level + "///";
                        strContent += authSecret;
                    }
                    else if (binType == 2 || binType == 12)
                    {
                        //获取出征列表
                        ASObject innClient = messageObj["inn"] as ASObject;
                        Object[] lodgeRecordsClient = innClient["lodgeRecords"] as Object[];
                        // Assigning rather than appending makes the refresh time and "$" the
                        // prefix, and the records follow it. For example, one record gives
                        // "T$101,7,500,20,30///".
                        if (binType == 12)
                        {
                            string lastRefreshTime = Convert.ToString(innClient["lastRefreshTime"]);
                            strContent = lastRefreshTime + "$";
                        }
                        string officerXmlId = "";
                        string lodgeRecordId = "";
                        string hp = "";
                        string defence = "";
                        string attack = "";
                        // Each record becomes officerXmlId,lodgeRecordId,hp,defence,attack
                        // followed by "///". An empty lodgeRecords array leaves only the prefix
                        // for type 12 and an empty string for type 2.
                        foreach (ASObject lodgeRecordClient in lodgeRecordsClient)
                        {
                            officerXmlId = Convert.ToString(lodgeRecordClient["officerXmlId"]);
                            lodgeRecordId = Convert.ToString(lodgeRecordClient["lodgeRecordId"]);
                            hp = Convert.ToString(lodgeRecordClient["hp"]);
                            defence = Convert.ToString(lodgeRecordClient["defence"]);
                            attack = Convert.ToString(lodgeRecordClient["attack"]);
                            strContent += officerXmlId + ",";
                            strContent += lodgeRecordId + ",";
                            strContent += hp + ",";
                            strContent += defence + ",";
                            strContent += attack;
                            strContent += "///";
                        }
                    }
                    else if (binType == 3)
                    {
                        // Each item becomes itemXmlId,num followed by "///". For example, two
                        // items give "11,2///12,5///".
                        Object[] itemListClient = messageObj["itemList"] as Object[];
                        string itemXmlId = "";
                        string num = "";
                        foreach (ASObject itemClient in itemListClient)
                        {
                            itemXmlId = Convert.ToString(itemClient["itemXmlId"]);
                            num = Convert.ToString(itemClient["num"]);
                            strContent += itemXmlId + ",";
                            strContent += num;
                            strContent += "///";
                        }
                    }
                    else if (binType == 4)
                    {
                        // Only userId is taken from each friend, so the result is a list of ids,
                        // each ending in "///".
                        Object[] netFriendsClient = messageObj["netFriends"] as Object[];
                        string userId = "";
                        foreach (ASObject friendClient in netFriendsClient)
                        {
                            userId = Convert.ToString(friendClient["userId"]);
                            strContent += userId + "///";
                        }
                    }
                    else if (binType == 5)
                    {
                        // Reads the same mainCity object as type 1, but returns
                        // lordId///level///officerId with no trailing separator.
                        ASObject mainCity = messageObj["mainCity"] as ASObject;
                        string lordId = Convert.ToString(mainCity["lordId"]);
                        string level = Convert.ToString(mainCity["level"]);
                        string officerId = Convert.ToString(mainCity["officerId"]);
                        strContent += lordId + "///";
                        strContent += level + "///";
                        strContent += officerId;
                    }
                    else if (binType == 7 || binType == 8)
                    {
                        // Types 7 and 8 are handled the same way: each building contributes
                        // itemId,itemXmlId followed by "///".
                        Object[] building = messageObj["building"] as Object[];
                        string itemId = "";
                        string itemXmlId = "";
                        foreach (ASObject bd in building)
                        {
                            itemId = Convert.ToString(bd["itemId"]);
                            itemXmlId = Convert.ToString(bd["itemXmlId"]);
                            strContent += itemId + ",";
                            strContent += itemXmlId;
                            strContent += "///";
                        }
                    }
                    else if (binType == 9)
                    {
                        // The order here is xmlId first, then equipId, which is the reverse of the
                        // id-then-xmlId order used for buildings.
                        Object[] equipList = messageObj["equipList"] as Object[];
                        string xmlId = "";
                        string equipId = "";
                        foreach (ASObject equip in equipList)
                        {
                            xmlId = Convert.ToString(equip["xmlId"]);
                            equipId = Convert.ToString(equip["equipId"]);
                            strContent += xmlId + ",";
                            strContent += equipId;
                            strContent += "///";
                        }
                    }
                    else if (binType == 10)
                    {
                        // rank and fame sit two levels down, under user and then userProperty. The
                        // output is rank///fame.
                        ASObject userClient = messageObj["user"] as ASObject;
                        ASObject userPropertyClient = userClient["userProperty"] as ASObject;
                        string rank = Convert.ToString(userPropertyClient["rank"]);
                        string fame = Convert.ToString(userPropertyClient["fame"]);
                        strContent += rank + "///";
                        strContent += fame;
                    }
                    else if (binType == 11)
                    {
                        Object[] building = messageObj["building"] as Object[];
                        string outputXmlId = "";
                        foreach (ASObject bd in building)
                        {
                            // A try per building lets a building without a usable output entry be
                            // skipped without ending the whole parse. The full right-hand side is
                            // evaluated before the append, so if either field fails, nothing is
                            // added for that building.
                            try
                            {
                                ASObject outputClient = bd["output"] as ASObject;
                                outputXmlId = Convert.ToString(outputClient["outputXmlId"]);
                                // The pair is written as outputXmlId,itemId, so the output id
                                // comes before the building's own id.
                                strContent += outputXmlId + "," + Convert.ToString(bd["itemId"]);
                                strContent += "///";
                            }
                            catch (System.Exception)
                            {
                            }

                        }
                    }
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            // Reached only after success.
            return strContent;
        }

        /// <summary>
        /// 把FileStream转换为字节流
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public Stream FileToStream(string fileName)
        {
            // 打开文件
            FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            // 读取文件的 byte[]
            byte[] bytes = new byte[fileStream.Length];
            // The buffer is sized to the file length, so the whole file is loaded into memory at
            // once. FileShare.Read lets other readers keep the file open meanwhile.
            fileStream.Read(bytes, 0, bytes.Length);
            // Closing here releases the file before deserialization starts. The returned
            // MemoryStream reads from its own byte array.
            fileStream.Close();
            // 把 byte[] 转换成 Stream
            Stream stream = new MemoryStream(bytes);

            return stream;
        }
    }
}
