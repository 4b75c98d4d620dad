/*
 * Serves a SignalR hub through which clients read and write attendance data kept in MySQL: staff
 * records, finger templates, cards, attendance log rows and settings. Device-style commands arrive
 * in ExecCmd as SOH-separated strings and are dispatched on their first field. They answer through
 * client callbacks such as SendingData, Staff, Template and Logging rather than return values, and
 * every callback carries a number from the shared GetNextNo counter. Command, Query and NonQuery
 * return strings instead: Command takes hex-encoded tab fields for number allocation, and the
 * other two take JSON requests carrying hex SQL and typed parameters. Every method uses one static
 * connection, and TakenTime decides and records clock-in or clock-out rows against tolerances
 * before SendTimeList pushes the staff member's whole log.
 */
using Jil;
using Microsoft.AspNet.SignalR;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TLibs;

namespace AmsServer {
    public class WebAmsServerHub : Hub {
        public WebAmsServerHub() : base() {
        }

        /// <summary>
        /// One static connection serves every hub instance and every call, so all database work in
        /// this class goes through the same TConnection.
        /// </summary>
        static TConnection connection = TApp.AddConnection();

        /// <summary>
        /// Static sequence counter behind GetNextNo, shared by all callers; the first number handed
        /// out is 2521 because GetNextNo increments before returning.
        /// </summary>
        static int NextNo = 2520;

        /// <summary>
        /// Each new client first receives the database name, the server's current time in ticks and
        /// the Notice setting, all sent before the base handler runs.
        /// </summary>
        public override Task OnConnected() {
            Clients.Caller.SendingData(GetNextNo(), "Database\t" + TApp.Database);
            Clients.Caller.SendingData(GetNextNo(), "Time\t" + DateTime.Now.Ticks);
            ReadSetting("Notice");

            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled) {
            return base.OnDisconnected(stopCalled);
        }

        public static void AfterInitialize() {
        }

        public string Database() {
            return TApp.Database;
        }

        /// <summary>
        /// Entry point for command strings: fields are separated by Ascii.SOH, the first field
        /// names the command and the remaining fields are its arguments, in an order that differs
        /// per command.
        /// </summary>
        public void ExecCmd(string data) {
            string[] p = data.Split(Ascii.SOH);

            ExecCmd(p);
        }

        /// <summary>
        /// Dispatches on p[0]; a command that matches no case is ignored without any reply. Monitor
        /// goes straight to TakenTime with the id, ticks and direction, skipping the staff lookup
        /// that CheckStaff and CheckCode perform.
        /// </summary>
        void ExecCmd(string[] p) {
            switch (p[0]) {
            case WebAmsServerCommand.Cmd_Monitor:
                TakenTime(Convert.ToUInt32(p[1]), Convert.ToInt64(p[2]), (Direction)Convert.ToByte(p[3]));
                break;
            case WebAmsServerCommand.Cmd_WriteAttLog:
                Ass_WriteAttLog(p);
                break;
            case WebAmsServerCommand.Cmd_ReadTemplate:
                ExecCmd_ReadTem();
                break;
            case WebAmsServerCommand.Cmd_ReadStaff:
                ExecCmd_ReadStaff(Convert.ToUInt32(p[1]));
                break;
            case WebAmsServerCommand.Cmd_ReadCard:
                Ass_ReadCard(p);
                break;
            case WebAmsServerCommand.Cmd_FindCard:
                Ass_FindCard(p);
                break;
            case WebAmsServerCommand.Cmd_DeleteCard:
                Ass_DelCard(p);
                break;
            case WebAmsServerCommand.Cmd_CheckCode:
                Ass_CheckCode(p);
                break;
            case WebAmsServerCommand.Cmd_FindCode:
                Ass_FindCode(p);
                break;
            case WebAmsServerCommand.Cmd_DeleteStaff:
                Ass_DelStaff(p);
                break;
            case WebAmsServerCommand.Cmd_CheckStaff:
                Ass_CheckStaff(p);
                break;
            case WebAmsServerCommand.Cmd_WriteStaffPhoto:
                Ass_WritePhoto(p);
                break;
            case WebAmsServerCommand.Cmd_ClearAttLog:
                Ass_ClearAtt();
                break;
            case WebAmsServerCommand.Cmd_Time:
                Clients.Caller.SendingData(GetNextNo(), "Time\t" + DateTime.Now.Ticks);
                break;
            case WebAmsServerCommand.Cmd_WriteNotice:
                Ass_WriteNotice(p);
                break;
            }
        }

        /// <summary>
        /// Streams every finger template to the caller, ordered by Id then Sub, as hex-encoded
        /// camelCase JSON arrays.
        /// </summary>
        void ExecCmd_ReadTem() {
            try {
                using (MySqlDataReader r = connection.Query("SELECT Id,Sub,Template FROM tbfingertemplates ORDER BY Id,Sub")) {
                    int count = 0;
                    List<TemplateRec> list = new List<TemplateRec>();

                    while (r.Read()) {
                        list.Add(new TemplateRec() {
                            Id = r.GetUInt32(0),
                            Sub = r.GetUInt32(1),
                            Template = (byte[])r.GetValue(2),
                        });

                        // Sends a batch each time SizeOfSaveAtOnce records have collected and then
                        // starts a new list, so the caller gets several Template calls instead of
                        // one large payload.
                        if (++count >= AmsServerConstants.SizeOfSaveAtOnce) {
                            count = 0;

                            Clients.Caller.Template(GetNextNo(), JSON.Serialize(list, Options.CamelCase).StringToHex());
                            list.Clear();
                        }
                    }

                    // Flushes the final partial batch; when the row count is an exact multiple of
                    // the batch size, the last full batch was already sent and no extra call is
                    // made.
                    if (list.Count > 0) {
                        //finished
                        Clients.Caller.Template(GetNextNo(), JSON.Serialize(list, Options.CamelCase).StringToHex());
                    }
                }
            } catch (Exception ex) {
                // Failures reach only the caller, as an "Error" log message; no Template call
                // marks the error.
                Error(ex);
            }
        }

        /// <summary>
        /// Sends staff records to the caller in batches of SizeOfStaffAtOnce through Staff; an id
        /// of 0 selects every staff row and any other id selects that one row.
        /// </summary>
        void ExecCmd_ReadStaff(uint id) {
            try {
                string filter;
                // The ?Id parameter is always passed, but the query refers to it only when the
                // WHERE filter is added.
                if (id != 0) {
                    filter = "WHERE Id=?Id ";
                } else {
                    filter = string.Empty;
                }

                // The table is qualified with TApp.Database, and the trailing space inside the
                // filter keeps "ORDER BY" separated from the WHERE clause.
                using (MySqlDataReader r = connection.Query(string.Format(
                    "SELECT Id,complete_trim(Code) AS Code,complete_trim(Name) AS Name,FingerAdmin,Photo,RandNo,BLOB_length(Photo) AS Len FROM {0}.tbstaff {1}ORDER BY Id",
                    TApp.Database,
                    filter),
                    new MySqlParameter("?Id", MySqlDbType.UInt32) { Value = id })) {

                    List<SubRec> list = new List<SubRec>();

                    int count = 0;
                    while (r.Read()) {
                        list.Add(new SubRec() {
                            Id = r.GetUInt32(0),
                            Code = r.GetString(1).TrimEnd('\0'),
                            Name = r.GetString(2).TrimEnd('\0'),
                            FingerAdmin = r.GetByte(3),
                            Photo = r.GetUInt32(6),
                            RandNo = r.GetUInt16(5),
                            Filename = r.GetValue(6).AsString()
                        });

                        if (++count >= AmsServerConstants.SizeOfStaffAtOnce) {
                            count = 0;

                            Clients.Caller.Staff(GetNextNo(), JSON.Serialize(list, Options.CamelCase).StringToHex());
                            list.Clear();
                        }
                    }

                    // Sends whatever remains after the last full batch.
                    if (list.Count > 0) {
                        Clients.Caller.Staff(GetNextNo(), JSON.Serialize(list, Options.CamelCase).StringToHex());
                    }
                }

                // For a single id the caller is told "StaffId\t{id}\t0"; Ass_ReadCard sends the
                // same message ending in 1, so the last field tells which path produced it.
                if (id != 0) {
                    //finished
                    Clients.Caller.SendingData(GetNextNo(), "StaffId\t" + id + "\t0");
                }
            } catch (Exception ex) {
                Error(ex);
            }
        }

        /// <summary>
        /// Expects p[1] as the staff id, p[2] as the photo bytes in hex and p[3] as a value that is
        /// only echoed back in the broadcast.
        /// </summary>
        void Ass_WritePhoto(string[] p) {
            uint id = Convert.ToUInt32(p[1]);
            byte[] photo = p[2].FromHexToBytes();
            long lastInsertedId;
            int rowsAffected;

            try {
                connection.NonQuery(
                    "UPDATE tbstaff SET Photo=?photo WHERE Id=?id",
                    out lastInsertedId,
                    out rowsAffected,
                    new MySqlParameter("?id", MySqlDbType.UInt32) { Value = id },
                    new MySqlParameter("?photo", MySqlDbType.LongBlob) { Value = photo });

                // Broadcasts to all connected clients, not only the caller, so every client can
                // refresh the photo of staff id.
                Clients.All.SendingData(GetNextNo(), "StaffPhoto\t" + lastInsertedId + "\t" + id + "\t" + p[3]);
            } catch (Exception ex) {
                Error(ex);
            }
        }

        /// <summary>
        /// Deletes the staff row with id p[1], then broadcasts the DeleteStaff command name to all
        /// clients; the message does not carry the deleted id.
        /// </summary>
        void Ass_DelStaff(string[] p) {
            uint id = Convert.ToUInt32(p[1]);

            try {
                connection.Execute("DELETE FROM tbstaff WHERE Id=?id",
                    new MySqlParameter("?id", MySqlDbType.UInt32) { Value = id });

                Clients.All.SendingData(GetNextNo(), WebAmsServerCommand.Cmd_DeleteStaff);
            } catch (Exception ex) {
                Error(ex);
            }
        }

        void Ass_ClearAtt() {
            try {
                // COUNT(Id)>0 evaluates to 1 when the log has rows and 0 when it is empty, so the
                // caller gets the ClearAttLog reply only after an actual delete; an empty log
                // produces no reply.
                byte any = Convert.ToByte(connection.QueryValue("SELECT COUNT(Id)>0 FROM tbattlog"));

                if (any == 1) {
                    connection.Execute("DELETE FROM tbattlog");
                    Clients.Caller.SendingData(GetNextNo(), WebAmsServerCommand.Cmd_ClearAttLog);
                }
            } catch (Exception ex) {
                Error(ex);
            }
        }

        /// <summary>
        /// Expects p[1] staff id, p[2] event time in DateTime ticks and p[3] a Direction byte.
        /// </summary>
        void Ass_CheckStaff(string[] p) {
            uint id = Convert.ToUInt32(p[1]);
            long dt = Convert.ToInt64(p[2]);
            Direction dir = (Direction)Convert.ToByte(p[3]);

            try {
                object value = connection.QueryValue(
                    "SELECT Locked FROM tbstaff WHERE Id=?Id",
                    new MySqlParameter("?Id", MySqlDbType.UInt32) { Value = id });

                // An unknown staff id answers "ReadAttLog\t0", the same code Ass_CheckCode uses
                // for an unknown code.
                if (value == null) {
                    Clients.Caller.SendingData(GetNextNo(), "ReadAttLog\t" + (byte)0);
                    return;
                }

                byte locked = Convert.ToByte(value);
                // A locked staff member gets the CheckStaff command name back and no log row is
                // written.
                if (locked == 1) {
                    Clients.Caller.SendingData(GetNextNo(), WebAmsServerCommand.Cmd_CheckStaff);
                } else {
                    // Order of replies for an unlocked staff member: the staff record and the
                    // StaffId message first, then TakenTime's ReadAttLog result and TimeList.
                    ExecCmd_ReadStaff(id);
                    TakenTime(id, dt, dir);
                }
            } catch (Exception ex) {
                Error(ex);
            }
        }

        /// <summary>
        /// p[1] is a tag that is echoed back as the message key, so the caller chooses how the
        /// "tag\tid" reply is labelled; p[2] is the staff code to find.
        /// </summary>
        void Ass_FindCode(string[] p) {
            string tag = p[1];
            string code = p[2];

            try {
                object value = connection.QueryValue(
                    "SELECT Id FROM tbstaff WHERE Code=?code",
                    new MySqlParameter("?code", MySqlDbType.VarChar) { Value = code });

                // A missing code is reported as an error log message rather than through the tag
                // reply.
                if (value == null) {
                    Error("Code " + code + " not found");
                    return;
                }

                uint id = Convert.ToUInt32(value);
                Clients.Caller.SendingData(GetNextNo(), tag + "\t" + id);
            } catch (Exception ex) {
                Error(ex);
            }
        }

        /// <summary>
        /// Like Ass_CheckStaff, but it looks the staff up by code (p[1]) and tells the caller the
        /// resolved id with "StaffCode\t{id}\t{code}" before recording the time.
        /// </summary>
        void Ass_CheckCode(string[] p) {
            string code = p[1];
            long dt = Convert.ToInt64(p[2]);
            Direction dir = (Direction)Convert.ToByte(p[3]);

            try {
                object value = connection.QueryValue(
                    "SELECT Id FROM tbstaff WHERE Code=?Code LIMIT 1",
                    new MySqlParameter("?Code", MySqlDbType.VarChar) { Value = code });

                if (value == null) {
                    Clients.Caller.SendingData(GetNextNo(), "ReadAttLog\t" + (byte)0);
                    return;
                }

                uint id = Convert.ToUInt32(value);
                Clients.Caller.SendingData(GetNextNo(), "StaffCode\t" + id + "\t" + code);

                TakenTime(id, dt, dir);
            } catch (Exception ex) {
                Error(ex);
            }
        }

        /// <summary>
        /// Decides and records one attendance event for id at ticks dt, then reports the outcome as
        /// "ReadAttLog\t" 1 (inserted), 2 or 3 (refused, with the tolerance appended) and always
        /// ends by pushing the full time list.
        /// </summary>
        void TakenTime(uint id, long dt, Direction dir) {
            // Only the most recent log row is read, so at most one of lastIn and lastOut becomes
            // non-zero and the other stays 0.
            int lastIn = 0;
            int lastOut = 0;
            Direction status = Direction.Auto;
            MySqlParameter pId = new MySqlParameter("?id", MySqlDbType.UInt32) { Value = id };
            MySqlParameter pTimeHappen = new MySqlParameter("?timehappen", MySqlDbType.Int32) { Value = 0 };
            MySqlParameter pDirection = new MySqlParameter("?direction", MySqlDbType.UByte) { Value = 0 };

            try {
                using (MySqlDataReader r = connection.Query(
                    "SELECT Direction,TimeHappen FROM tbattlog WHERE Id=?id ORDER BY TimeHappen DESC LIMIT 1",
                    pId)) {
                    // With no earlier row, status stays Auto and both last times stay 0.
                    if (r.Read()) {
                        status = (Direction)r.GetByte(0);
                        if (status == Direction.TimeIn) {
                            lastIn = r.GetInt32(1);
                        } else {
                            lastOut = r.GetInt32(1);
                        }
                    }
                }
            } catch (Exception ex) {
                // A failed lookup stops here with no ReadAttLog reply and no time list.
                Error(ex);
                return;
            }

            DateTime happen = new DateTime(dt);
            int time = happen.ToIntegerTime();
            // Auto becomes TimeOut only when the latest row is a TimeIn on the same date as
            // happen, and TimeIn otherwise; after a TimeOut, lastIn stays 0 and the date
            // comparison uses whatever date FromIntegerTime gives for 0.
            if (dir == Direction.Auto) {
                if (happen.Date == lastIn.FromIntegerTime().Date) {
                    dir = status == Direction.TimeIn ? Direction.TimeOut : Direction.TimeIn;
                } else {
                    dir = Direction.TimeIn;
                }
            }

            try {
                if (dir == Direction.TimeIn) {
                    // A TimeIn needs the new time to be at least TwoSecondTolerance past both last
                    // times; the unset one is 0, so only the time actually read restricts it.
                    bool farFromIn = time >= lastIn + AmsServerConstants.TwoSecondTolerance;
                    bool farFromOut = time >= lastOut + AmsServerConstants.TwoSecondTolerance;
                    // Both far enough: insert and reply 1. Near the last In but far from the last
                    // Out: reply 2. Otherwise reply 3 with the tolerance. Example: lastIn 1000,
                    // time 1000 + TwoSecondTolerance - 1, lastOut 0 gives reply 2.
                    if (farFromIn && farFromOut) {
                        pTimeHappen.Value = time;
                        pDirection.Value = (byte)dir;
                        connection.Execute(
                            "INSERT INTO tbattlog(Id,TimeHappen,Direction) VALUES(?id,?timehappen,?direction)",
                            pId, pTimeHappen, pDirection);
                        Clients.Caller.SendingData(GetNextNo(), "ReadAttLog\t" + (byte)1);
                    } else if (farFromOut) {
                        Clients.Caller.SendingData(GetNextNo(), "ReadAttLog\t" + (byte)2);
                    } else {
                        Clients.Caller.SendingData(GetNextNo(), "ReadAttLog\t" + (byte)3 + "\t" + AmsServerConstants.TwoSecondTolerance);
                    }
                } else if (dir == Direction.TimeOut) {
                    // TimeOut uses HalfSecondTolerance. Reply 2 here means far from the last In
                    // but too close to the last Out, the mirror image of the TimeIn case.
                    bool farFromIn = time >= lastIn + AmsServerConstants.HalfSecondTolerance;
                    bool farFromOut = time >= lastOut + AmsServerConstants.HalfSecondTolerance;
                    if (farFromIn && farFromOut) {
                        pTimeHappen.Value = time;
                        pDirection.Value = (byte)dir;
                        connection.Execute(
                            "INSERT INTO tbattlog(Id,TimeHappen,Direction) VALUES(?id,?timehappen,?direction)",
                            pId, pTimeHappen, pDirection);
                        Clients.Caller.SendingData(GetNextNo(), "ReadAttLog\t" + (byte)1);
                    } else if (farFromIn) {
                        Clients.Caller.SendingData(GetNextNo(), "ReadAttLog\t" + (byte)2);
                    } else {
                        Clients.Caller.SendingData(GetNextNo(), "ReadAttLog\t" + (byte)3 + "\t" + AmsServerConstants.HalfSecondTolerance);
                    }
                }

                // Runs for every direction, including one that is neither TimeIn nor TimeOut, in
                // which case nothing is written and no ReadAttLog reply precedes the list.
                SendTimeList(pId);
            } catch (Exception ex) {
                Error(ex);
            }
        }

        /// <summary>
        /// Writes a log row from p[1] id, p[2] ticks, p[3] direction byte; p[4] equal to 1 asks for
        /// the time list afterwards, and no other reply is sent.
        /// </summary>
        void Ass_WriteAttLog(string[] p) {
            uint id = Convert.ToUInt32(p[1]);
            long dt = Convert.ToInt64(p[2]);
            byte direction = Convert.ToByte(p[3]);
            byte sendList = Convert.ToByte(p[4]);
            MySqlParameter pId = new MySqlParameter("?id", MySqlDbType.UInt32) { Value = id };
            // The ticks are converted with ToIntegerTime, the same representation TakenTime
            // stores, so the duplicate check compares like with like.
            MySqlParameter pTimeHappen = new MySqlParameter("?timehappen", MySqlDbType.Int32) { Value = new DateTime(dt).ToIntegerTime() };
            MySqlParameter pDirection = new MySqlParameter("?direction", MySqlDbType.UByte) { Value = direction };

            try {
                // Inserts only when no row with the same id, time and direction exists, so
                // resending the same event leaves one row; the same three parameter objects serve
                // both statements.
                if (connection.QueryValue(
                    "SELECT Id FROM tbattlog WHERE Id=?id AND TimeHappen=?timehappen AND Direction=?direction",
                    pId, pTimeHappen, pDirection) == null) {
                    connection.Execute(
                        "INSERT INTO tbattlog(Id,TimeHappen,Direction) VALUES(?id,?timehappen,?direction)",
                        pId, pTimeHappen, pDirection);
                }

                if (sendList == 1) {
                    SendTimeList(pId);
                }
            } catch (Exception ex) {
                Error(ex);
            }
        }

        /// <summary>
        /// Resolves card number p[1] to a staff id, sends "StaffId\t{id}\t1" and then that staff
        /// member's time list; an unknown card produces only a log message.
        /// </summary>
        void Ass_ReadCard(string[] p) {
            ulong card = Convert.ToUInt64(p[1]);

            try {
                object value = connection.QueryValue(
                    "SELECT Id FROM tbcard WHERE Card=?card LIMIT 1",
                    new MySqlParameter("?card", MySqlDbType.UInt64) { Value = card });

                if (value == null) {
                    Logging("Card not found");
                    return;
                }

                uint id = Convert.ToUInt32(value);
                Clients.Caller.SendingData(GetNextNo(), "StaffId\t" + id + "\t1");
                SendTimeList(new MySqlParameter("?id", MySqlDbType.UInt32) { Value = id });
            } catch (Exception ex) {
                Error(ex);
            }
        }

        /// <summary>
        /// Same lookup as Ass_ReadCard, but the reply is "Card\t{card}\t{id}" and no time list
        /// follows.
        /// </summary>
        void Ass_FindCard(string[] p) {
            ulong card = Convert.ToUInt64(p[1]);

            try {
                object value = connection.QueryValue(
                    "SELECT Id FROM tbcard WHERE Card=?card LIMIT 1",
                    new MySqlParameter("?card", MySqlDbType.UInt64) { Value = card });

                if (value == null) {
                    Logging("Card not found");
                    return;
                }

                uint id = Convert.ToUInt32(value);
                Clients.Caller.SendingData(GetNextNo(), "Card\t" + card + "\t" + id);
            } catch (Exception ex) {
                Error(ex);
            }
        }

        /// <summary>
        /// Removes the card only where both staff id p[1] and card p[2] match.
        /// </summary>
        void Ass_DelCard(string[] p) {
            uint id = Convert.ToUInt32(p[1]);
            ulong card = Convert.ToUInt64(p[2]);

            try {
                connection.Execute(
                    "DELETE FROM tbcard WHERE Id=?Id AND Card=?card",
                    new MySqlParameter("?Id", MySqlDbType.UInt32) { Value = id },
                    new MySqlParameter("?card", MySqlDbType.UInt64) { Value = card });

                // This message is sent after the statement runs, whether or not a row matched.
                Logging("Card deleted");
            } catch (Exception ex) {
                Error(ex);
            }
        }

        /// <summary>
        /// Pushes every log row for the id in pId, oldest first, as hex-encoded camelCase JSON of
        /// time and direction pairs. It has no try block of its own, so a failure goes to the
        /// calling method's catch.
        /// </summary>
        void SendTimeList(MySqlParameter pId) {
            List<TimeDirectionRec> list = new List<TimeDirectionRec>();

            using (MySqlDataReader r = connection.Query(
                "SELECT TimeHappen,Direction FROM tbattlog WHERE Id=?id ORDER BY TimeHappen",
                pId)) {
                while (r.Read()) {
                    list.Add(new TimeDirectionRec() {
                        Time = r.GetInt32(0),
                        Direction = r.GetByte(1),
                    });
                }
            }

            Clients.Caller.SendingData(GetNextNo(),
                "TimeList\t" + JSON.Serialize(list, Options.CamelCase).StringToHex()
            );
        }

        /// <summary>
        /// When the counter holds int.MaxValue it is first reset to 0, so the next number is 1
        /// instead of overflowing; Interlocked keeps this safe for concurrent hub calls on the
        /// static field.
        /// </summary>
        private int GetNextNo() {
            Interlocked.CompareExchange(ref NextNo, 0, int.MaxValue);

            return Interlocked.Increment(ref NextNo);
        }

        /// <summary>
        /// Takes hex-encoded, tab-separated fields; when the first field starts with U, F or A, the
        /// call becomes IncGetNo(table p[1], id p[2], user p[3], cmd first char of p[5], nextNo
        /// p[4]) and the number is returned as text.
        /// </summary>
        public string Command(string str) {
            try {
                string[] p = str.HexToString().Split('\t');

                switch (p[0][0]) {
                case 'U':
                case 'F':
                case 'A':
                    string str1 = p[1];
                    int n2 = Convert.ToInt32(p[2]);
                    int n3 = Convert.ToInt32(p[3]);
                    int n4 = Convert.ToInt32(p[4]);

                    int user = IncGetNo(str1, n2, n3, p[5][0], n4);

                    return user.ToString();
                default:
                    // Any other leading letter does nothing and returns PL.cmd_succeeded.
                    return PL.cmd_succeeded;
                }
            } catch (Exception ex) {
                // Errors, including missing fields, come back as an "Error: ..." string rather
                // than as a thrown exception.
                return ExceptionString(ex);
            }
        }

        #region lock no
        /// <summary>
        /// Allocates or records per-id sequence numbers in the table named by table, inside an
        /// upgradeable read lock keyed by that table name. Reads run under the read lock and each
        /// write takes the write lock, so concurrent callers on the same table are serialised. An
        /// unmatched cmd returns 0.
        /// </summary>
        public int IncGetNo(string table, int id, int user, char cmd, int nextNo = 0) {
            return TApp.Locks.UpgradeableReadLock<int>(table, (sLock) => {
                MySqlParameter p1 = new MySqlParameter("?Id", MySqlDbType.Int32) { Value = id };
                MySqlParameter p2 = new MySqlParameter("?User", MySqlDbType.Int32) { Value = user };
                MySqlParameter p3 = new MySqlParameter("?NextNo", MySqlDbType.Int32) { Value = nextNo };
                string name = QuoteName(table);
                object v;
                int result;

                switch (cmd) {
                // New number: the highest NextNo for the id plus one is inserted and returned, for
                // example 7 becomes 8, and 1 is used when the query value is null.
                case Constants.CC_CloudFromDevice:
                    v = connection.QueryValue("SELECT MAX(NextNo) FROM " + name + " WHERE Id=?Id", p1);
                    result = v == null ? 1 : Convert.ToInt32(v) + 1;
                    p3.Value = result;
                    using (sLock.Write()) {
                        connection.Execute("INSERT INTO " + name + "(Id,User,NextNo) VALUES(?Id,?User,?NextNo)", p1, p2, p3);
                    }
                    return result;
                // Repeat: returns the highest NextNo for this id and user; when it is null or 0, a
                // row with NextNo 0 is written for the pair and 0 is returned.
                case Constants.CC_CloudResponseRepeatFromDevice:
                    v = connection.QueryValue("SELECT MAX(NextNo) FROM " + name + " WHERE Id=?Id AND User=?User", p1, p2);
                    result = v == null ? 0 : Convert.ToInt32(v);
                    if (result == 0) {
                        using (sLock.Write()) {
                            connection.Execute("REPLACE INTO " + name + "(Id,User,NextNo) VALUES(?Id,?User,0)", p1, p2);
                        }
                    }
                    return result;
                // Response: every row of the id is deleted and replaced by one row holding the
                // caller's nextNo, which is also the return value.
                case Constants.CC_CloudResponseFromDevice:
                    p3.Value = nextNo;
                    using (sLock.Write()) {
                        connection.Execute("DELETE FROM " + name + " WHERE Id=?Id", p1);
                        connection.Execute("REPLACE INTO " + name + "(Id,User,NextNo) VALUES(?Id,?User,?NextNo)", p1, p2, p3);
                    }
                    return nextNo;
                }
                return 0;
            });
        }
        #endregion

        /// <summary>
        /// Backtick-quotes each dot-separated part and doubles any backtick inside it, for example
        /// db.tb`x becomes `db`.`tb``x`; null or empty input is returned unchanged.
        /// </summary>
        static string QuoteName(string name) {
            if (string.IsNullOrEmpty(name)) {
                return name;
            }

            string[] parts = name.Split('.');
            for (int i = 0; i < parts.Length; i++) {
                parts[i] = "`" + parts[i].Trim('`').Replace("`", "``") + "`";
            }
            return string.Join(".", parts);
        }

        /// <summary>
        /// Runs the hex-encoded SQL from a JSON RequestQuery with typed parameters and returns the
        /// rows as JSON strings, together with a field description of name and type letter pairs
        /// plus widths and decimals.
        /// </summary>
        public string Query(string str) {
            try {
                RequestQuery r = JSON.Deserialize<RequestQuery>(str, Options.CamelCase);
                string sql = r.Sql.FromHexToBytes().AsString();
                MySqlParameter[] par = SqlParameter(r.Pars, r.Values);
                bool async = r.Async;

                StringBuilder sb = new StringBuilder();
                using (MySqlDataReader reader = connection.Query(sql, par)) {
                    int[] fieldWidths = new int[reader.FieldCount];
                    char[] decimals = new char[reader.FieldCount];
                    bool[] isTexts = new bool[reader.FieldCount];
                    bool[] isValues = new bool[reader.FieldCount];
                    DataTable dt = reader.GetSchemaTable();
                    int c = dt.Rows.Count;

                    for (int x = 0; x < c; x++) {
                        sb.Append("\t" + dt.Rows[x][0]);
                        // The last six characters of schema column 11 select the type, for example
                        // ".Int32" from System.Int32, "m.Byte" from System.Byte and "oolean" from
                        // System.Boolean.
                        string t = dt.Rows[x][11].AsString();
                        t = t.Substring(t.AsLength() - 6);
                        isValues[x] = true;
                        isTexts[x] = true;
                        switch (t) {
                        case "String":
                            sb.Append("\tS");
                            fieldWidths[x] = (int)dt.Rows[x][2];
                            break;
                        case ".Int32":
                            sb.Append("\tn");
                            break;
                        case "m.Byte":
                            sb.Append("\ti");
                            fieldWidths[x] = (int)dt.Rows[x][2];
                            break;
                        case ".Int16":
                            sb.Append("\tI");
                            break;
                        case "Double":
                            sb.Append("\to");
                            fieldWidths[x] = (int)dt.Rows[x][2];
                            decimals[x] = (char)(int)dt.Rows[x][4];
                            break;
                        case "oolean":
                            sb.Append("\tb");
                            isTexts[x] = false;
                            break;
                        case ".Int64":
                            // 64-bit columns get a type letter from their width in schema column
                            // 2: below 3 i, below 5 I, below 10 n, else N; a width of 7, for
                            // instance, gives n.
                            int w = (int)dt.Rows[x][2];
                            fieldWidths[x] = w;
                            if (w < 3) {
                                sb.Append("\ti");
                            } else if (w < 5) {
                                sb.Append("\tI");
                            } else if (w < 10) {
                                sb.Append("\tn");
                            } else {
                                sb.Append("\tN");
                            }
                            break;
                        case "ecimal":
                            sb.Append("\tf");
                            fieldWidths[x] = (int)dt.Rows[x][2];
                            decimals[x] = (char)(int)dt.Rows[x][4];
                            break;
                        case "teTime":
                            sb.Append("\td");
                            break;
                        case "Byte[]":
                            sb.Append("\tB");
                            isValues[x] = false;
                            break;
                        default:
                            // An unmatched type ends the whole request with this error text,
                            // before any header or row is sent.
                            return "Error: " + t + " is not supported";
                        }
                    }

                    // Each name and type entry was appended with a leading tab, so dropping the
                    // first character leaves a tab-separated list.
                    string fields = sb.ToString(1, sb.Length - 1);
                    int count = 0;

                    // In async mode the header goes to the caller first and rows follow in pushes
                    // of 100 through TableData; the rows left over are this method's return value.
                    if (async) {
                        Clients.Caller.TableHeader(GetNextNo(), JSON.Serialize(new TableHeader {
                            Fields = fields,
                            Widths = fieldWidths,
                            Decimals = decimals.AsString(),
                            FieldCount = c,
                        }, Options.CamelCase));
                    }

                    List<string[]> rows = new List<string[]>();

                    while (reader.Read()) {
                        string[] row = new string[c];

                        for (int x = 0; x < c; x++) {
                            string value;
                            if (isValues[x]) {
                                if (isTexts[x]) {
                                    value = reader.GetValue(x).AsString();
                                } else {
                                    // Boolean columns are sent as "1" or "0" instead of their text
                                    // form.
                                    value = (bool)reader.GetValue(x) ? "1" : "0";
                                }
                            } else {
                                value = "";
                                try {
                                    // Binary columns are read in two steps: a call with a null
                                    // buffer returns the length, then the bytes are copied. Any
                                    // failure, for example on a null value, leaves the field as an
                                    // empty string.
                                    long l = reader.GetBytes(x, 0, null, 0, 0);
                                    if (l > 0) {
                                        byte[] bytes = new byte[l];
                                        reader.GetBytes(x, 0, bytes, 0, (int)l);
                                        value = bytes.AsString();
                                    }
                                } catch {
                                }
                            }
                            row[x] = value;
                        }
                        rows.Add(row);

                        if (async) {
                            if (++count == 100) {
                                Clients.Caller.TableData(GetNextNo(), JSON.Serialize(rows, Options.CamelCase));
                                count = 0;
                                rows.Clear();
                            }
                        }
                    }

                    if (async) {
                        return JSON.Serialize(rows, Options.CamelCase);
                    }

                    // Without async, everything, header fields and all rows, returns in one
                    // TableData object.
                    return JSON.Serialize(new TableData {
                        Fields = fields,
                        Widths = fieldWidths,
                        Decimals = decimals.AsString(),
                        FieldCount = c,
                        Rows = rows,
                    }, Options.CamelCase);
                }
            } catch (Exception ex) {
                return ExceptionString(ex);
            }
        }

        /// <summary>
        /// Runs a statement built the same way as in Query and returns only the last inserted id as
        /// text; the affected row count is discarded.
        /// </summary>
        public string NonQuery(string str) {
            try {
                RequestQuery r = JSON.Deserialize<RequestQuery>(str, Options.CamelCase);
                string sql = r.Sql.FromHexToBytes().AsString();
                MySqlParameter[] par = SqlParameter(r.Pars, r.Values);

                long lastInsertedId;
                int rowsAffected;
                connection.NonQuery(sql, out lastInsertedId, out rowsAffected, par);
                return lastInsertedId.ToString();
            } catch (Exception ex) {
                return ExceptionString(ex);
            }
        }

        string ExceptionString(Exception ex) {
            return "Error: " + ex.ExceptionToString() +
                (ex.InnerException == null ? string.Empty : " / " + ex.InnerException.ExceptionToString());
        }

        /// <summary>
        /// pars and vals are backtick-separated lists matched by position. In each pars entry the
        /// first character is skipped, the second picks the conversion of the hex value and the
        /// rest is the parameter name; empty pars yields an empty array.
        /// </summary>
        MySqlParameter[] SqlParameter(string pars, string vals) {
            MySqlParameter[] r;
            string[] c;
            string[] p;
            int np;
            if (pars.AsLength() != 0) {
                c = pars.Split('`');
                p = vals.Split('`');
                np = c.Length;
                r = new MySqlParameter[np];
            } else {
                p = null;
                c = null;
                np = 0;
                r = Array<MySqlParameter>.Empty;
            }
            for (int i = 0; i < np; i++) {
                string v = c[i];

                char type = v[1];
                v = v.Substring(2);

                bool valid = true;
                object o;
                switch (type) {
                case 's':
                    o = p[i].HexToString();
                    break;
                case 'T':
                    o = p[i].HexToString().Encrypt();
                    break;
                case 'U':
                    o = p[i].HexToString().Decrypt();
                    break;
                case 'd':
                    o = p[i].HexToString().AsDateTime();
                    break;
                case 'X':
                    o = p[i].HexToBytes();
                    break;
                // An unknown type letter is written to the console and leaves that array slot
                // null.
                default:
                    valid = false;
                    o = DBNull.Value;
                    Console.WriteLine("Invalid type in sqlCompile: " + v + " (" + type.ToString() + ")");
                    break;
                }
                if (valid) {
                    r[i] = new MySqlParameter(v, o);
                }
            }

            return r;
        }

        /// <summary>
        /// Log and error text both travel through the client's Logging callback, told apart by the
        /// "Log" or "Error" prefix.
        /// </summary>
        void Logging(string @string) {
            Clients.Caller.Logging(GetNextNo(), "Log\t" + @string);
        }

        void Error(Exception ex) {
            Clients.Caller.Logging(GetNextNo(), "Error\t" + ex.ExceptionToString());
        }

        void Error(string @string) {
            Clients.Caller.Logging(GetNextNo(), "Error\t" + @string);
        }

        /// <summary>
        /// Reads the named column from the first tbsetting row and sends
        /// "Setting\t{name}\t{value}"; at connection time the name is Notice.
        /// </summary>
        void ReadSetting(string name) {
            try {
                string value = Convert.ToString(connection.QueryValue("SELECT " + name + " FROM tbsetting LIMIT 1"));

                Clients.Caller.Setting(GetNextNo(), "Setting\t" + name + "\t" + value);
            } catch (Exception ex) {
                Error(ex);
            }
        }

        /// <summary>
        /// Sets the column named p[1], quoted with QuoteName, to text p[2] in every row of
        /// tbsetting, since the statement has no WHERE clause; success gets no reply.
        /// </summary>
        void Ass_WriteNotice(string[] p) {
            string name = p[1];
            string text = p[2];

            try {
                connection.Execute(
                    "UPDATE tbsetting SET " + QuoteName(name) + "=?Notice",
                    new MySqlParameter("Notice", MySqlDbType.VarChar) { Value = text }
                );
            } catch (Exception ex) {
                Error(ex);
            }
        }

        /// <summary>
        /// First message of an async Query: the same description as TableData without the rows.
        /// </summary>
        public class TableHeader {
            public string Fields;
            public int[] Widths;
            public string Decimals;
            public int FieldCount;
        }

        public class TableData {
            public string Fields;
            public int[] Widths;
            public string Decimals;
            public int FieldCount;
            public List<string[]> Rows;
        }

        /// <summary>
        /// Query and NonQuery input: Sql is hex of the statement bytes, Pars and Values are the
        /// backtick lists read by SqlParameter, and Async selects streamed results.
        /// </summary>
        public class RequestQuery {
            public string Sql;
            public string Pars;
            public string Values;
            public bool Async;
        }
    }
}
