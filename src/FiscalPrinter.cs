/*
 * Drives a fiscal printer over Bluetooth: commands wait in a queue, only the head is framed and
 * sent, and each reply is matched back to its command by the index byte it carries. Incoming
 * chunks land in OnDataReceive, which gathers them in a buffer, cuts out one framed packet,
 * decodes its status bytes in GetPacketStatus, hands the body to the command and then sends the
 * next queued one. Every send or receive restarts a 15-second watchdog that clears the queue and
 * disconnects when it runs out. CheckSalesStatus and CheckKlen use the same queue to confirm
 * logged sales one at a time.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using UniRx;

namespace Ivy {
    public class FiscalPrinter : IPrinter {
        [Serializable]
        public class Info {
            public string name = "";
            public Region region = Region.Bulgaria;
            public string mac = "";
            public string serial = "";
            public string memory = "";
            public string cpu = "";
            public int lastZ;
            public int nextDoc;
            public int nextInv;
            public int paymentsCount;
            public int operatorsCount;
            public bool departmentsSynced;
            public bool paymentsSynced;
            public int timeDiff;
        }

        public Info info = new Info();
        public BluetoothDevice device;
        /// <summary>
        /// Raised by GetPacketStatus with the flags decoded from a reply, including an empty list
        /// when no flag bit is set.
        /// </summary>
        public class FiscalPrinterError : UnityEngine.Events.UnityEvent<List<ErrorFlags>> {
            
        }

        public enum Region {
            Bulgaria = 6,
            Romania = 9
        }

        public FiscalPrinterError onError = new FiscalPrinterError();
        /// <summary>
        /// Index byte stamped on the next outgoing packet; it runs from 0x20 to 250 and then wraps
        /// back to 0x20, and replies are paired with sentCommands by this byte.
        /// </summary>
        protected byte commandIndex = 0x20;
        /// <summary>
        /// Commands already framed, keyed by their index byte; an entry is removed when its reply
        /// arrives, and an index reused after wrap-around overwrites any stale entry.
        /// </summary>
        protected Dictionary<byte, FiscalPrinterCommand> sentCommands = new Dictionary<byte, FiscalPrinterCommand>();
        /// <summary>
        /// Commands waiting to be sent; the head stays queued while it is in flight and is dequeued
        /// by SendNext, so when Send sets currentCommand it is the head.
        /// </summary>
        protected Queue<FiscalPrinterCommand> queuedCommands = new Queue<FiscalPrinterCommand>();
        protected BluetoothManager bluetoothManager;
        protected FiscalPrinterCommand currentCommand;
        /// <summary>
        /// Time.time of the last received chunk that began with 0x16; OnPaperChange waits for this
        /// to go stale.
        /// </summary>
        protected float lastPrinterResponse;
        /// <summary>
        /// Bytes received but not yet consumed; chunks may split or join packets, so parsing works
        /// on this buffer rather than on each chunk.
        /// </summary>
        protected List<byte> receiveBuffer = new List<byte>();
        public Encoding encoding = Encoding.ASCII;
        public bool receivingTextReport;
        public bool receivingXmlReport;
        public string lastTextReport = "";
        /// <summary>
        /// Watchdog subscription restarted on every send and receive, and stopped when the queue
        /// runs empty.
        /// </summary>
        protected IDisposable timeoutTimer;
        /// <summary>
        /// Polling subscription from OnPaperChange; disposed before a new one starts and once its
        /// callback fires.
        /// </summary>
        protected IDisposable paperCheckTimer;

        public FiscalPrinter() {}

        /// <summary>
        /// Changes the encoding used for command parameters, sent strings and debug text;
        /// Encoding.GetEncoding throws for a code page the runtime does not know.
        /// </summary>
        public void SetEncoding(int codePage) {
            encoding = Encoding.GetEncoding(codePage);
        }

        /// <summary>
        /// Puts a space before each run of capitals or digits and trims. Example: OutOfPaper
        /// becomes Out Of Paper, and ErrorFM becomes Error FM because FM is one run.
        /// </summary>
        public static string GetErrorText(string text) {
            return Regex.Replace(text,
             @"([A-Z0-9]+)",
            " $1").Trim();
        }

        /// <summary>
        /// The parameterless constructor leaves bluetoothManager unset, so writing to the printer
        /// needs this one.
        /// </summary>
        public FiscalPrinter(BluetoothManager bluetoothManager, BluetoothDevice device) {
            this.bluetoothManager = bluetoothManager;
            this.device = device;
        }

        /// <summary>
        /// With send true the command is queued, and a packet is built only when nothing is in
        /// flight, for the queue head, which may be an earlier command; otherwise null is returned
        /// and SendNext sends it later. With send false the passed command is framed without
        /// queueing or writing, yet it still takes an index and a sentCommands entry, and the bytes
        /// are returned.
        /// </summary>
        public List<byte> Send(FiscalPrinterCommand command = null, bool send = true) {
            if(send) {
                if(command != null) queuedCommands.Enqueue(command);
                if(currentCommand == null && queuedCommands.Count > 0) {
                    command = currentCommand = queuedCommands.Peek();
                } else {
                    return null;
                }
            }

            // Finished frame: 0x01, length byte, index, command id, parameters, 0x05, checksum
            // bytes, 0x03. Example with no parameters: index, id and 0x05 make 3 bytes, so the
            // length byte is 3 + 0x21 = 0x24.
            List<byte> buffer = new List<byte>();
            buffer.Add(commandIndex);
            command.index = commandIndex;
            
            // команда
            buffer.Add(command.id);

            // параметры отправляем как есть
            if(!string.IsNullOrEmpty(command.parameters))
                buffer.AddRange(encoding.GetBytes(command.parameters));
            
            // NS - разделитель для полей команды
            buffer.Add(0x05);
            // длина пакета + контрольная сумма
            buffer.Insert(0, (byte)(buffer.Count + 0x21));
            // контрольная сумма полученного пакета
            buffer.AddRange(GetChecksum(buffer));
            // StartByte
            buffer.Insert(0, 0x01);
            // TermCode
            buffer.Add(0x03);

            // увеличить индекс команды
            commandIndex++;
            // Example: a packet sent with index 250 leaves commandIndex at 251, which resets it to
            // 0x20.
            if(commandIndex > 250) commandIndex = 0x20;

            // отладка данных
            DebugPacket(buffer, true);

            // отправить данные
            if(sentCommands.ContainsKey(command.index)) sentCommands[command.index] = command;
            else sentCommands.Add(command.index, command);
            
            // Writing goes through Send(byte[]), which also restarts the watchdog.
            if(send) Send(buffer.ToArray());

            return buffer;
        }

        /// <summary>
        /// Called once the current command is answered or ended: drops the in-flight head and, if
        /// more remain, lets Send() frame the new head; with an empty queue the watchdog stops so
        /// an idle link is not disconnected.
        /// </summary>
        protected void SendNext() {
            currentCommand = null;
            if(queuedCommands.Count > 0) queuedCommands.Dequeue();
            if(queuedCommands.Count > 0) Send();
            else CancelTimeout();
        }

        /// <summary>
        /// Returns the bytes appended after the 0x05 separator, computed over everything from the
        /// length byte on; this base version adds none, so overrides supply the real checksum.
        /// </summary>
        protected virtual List<byte> GetChecksum(List<byte> data) {
            return new List<byte>();
        }

        public virtual void Send(byte[] data) {
            ResetTimeout();
            bluetoothManager.Send(data);
        }

        // отправка строки
        public virtual void Send(string text) {
            byte[] data = encoding.GetBytes(text);
            Send(data);
        }

        /// <summary>
        /// The timer subscription is not kept, so a delayed write cannot be cancelled and still
        /// fires after ClearQueue.
        /// </summary>
        public virtual void Send(byte[] data, float delay) {
            Observable.Timer(TimeSpan.FromSeconds(delay)).Subscribe(_ => {
                Send(data);
            });
        }

        protected void ResetTimeout() {
            CancelTimeout();
            // Example: a command sent at 0 s with no reply disconnects at 15 s; a chunk received
            // at 10 s moves that to 25 s.
            timeoutTimer = Observable.Timer(TimeSpan.FromSeconds(15)).Subscribe(_ => {
                Timeout();
            });
        }

        protected void CancelTimeout() {
            if(timeoutTimer != null) {
                timeoutTimer.Dispose();
                timeoutTimer = null;
            }
        }

        /// <summary>
        /// Forgets queued and in-flight commands but keeps sentCommands, so a late reply to an
        /// earlier index still reaches its command.
        /// </summary>
        public void ClearQueue() {
            currentCommand = null;
            queuedCommands.Clear();
        }

        /// <summary>
        /// Runs after 15 s with no send or receive.
        /// </summary>
        protected void Timeout() {
            ClearQueue();
            bluetoothManager.Disconnect();
        }

        /// <summary>
        /// Clears the queue, then checks once a second; the callback runs once, on the first tick
        /// at least a second after the last 0x16-led chunk, and polling stops there.
        /// </summary>
        public void OnPaperChange(Action callback) {
            if(paperCheckTimer != null) {
                paperCheckTimer.Dispose();
                paperCheckTimer = null;
            }
            
            ClearQueue();
            paperCheckTimer = Observable.Interval(TimeSpan.FromSeconds(1)).Subscribe(_ => {
                if(Time.time - lastPrinterResponse >= 1f) {
                    if(paperCheckTimer != null) {
                        paperCheckTimer.Dispose();
                        paperCheckTimer = null;
                    }
                    if(callback != null) callback();
                }
            });
        }

        /// <summary>
        /// At most one framed packet is parsed per call; bytes after it wait in receiveBuffer for
        /// the next chunk.
        /// </summary>
        public void OnDataReceive(List<byte> data) {
            if(data.Count == 0) return;
            
            ResetTimeout();
            
            receiveBuffer.AddRange(data);

            // A buffer starting with 0x15 ends the current command: its handler gets null, any
            // exception from it is swallowed, and the queue moves on without parsing the rest of
            // the buffer.
            if(receiveBuffer.Count > 0 && receiveBuffer[0] == 0x15) {
                while(receiveBuffer.Count > 0 && receiveBuffer[0] == 0x15) {
                    receiveBuffer.RemoveAt(0);
                }
                try {
                    if(currentCommand != null) currentCommand.OnDataReceived(null);
                } catch {
                    
                }
                SendNext();
                return;
            }

            // Leading 0x16 bytes are stripped and only mark the printer as alive for
            // OnPaperChange.
            if(receiveBuffer.Count > 0 && receiveBuffer[0] == 0x16) {
                lastPrinterResponse = Time.time;
                while(receiveBuffer.Count > 0 && receiveBuffer[0] == 0x16) {
                    receiveBuffer.RemoveAt(0);
                }
            }

            // A command with receiveExtra sees the raw buffer on each chunk and may consume it;
            // normal parsing waits until a framed packet whose command byte (start, length, index,
            // command) equals the command's id turns receiveExtra off.
            if(currentCommand != null && currentCommand.receiveExtra) {
                if(currentCommand.receiveExtra) currentCommand.OnExtraReceived(receiveBuffer);

                if(receiveBuffer.IndexOf(0x01) >= 0 && receiveBuffer.IndexOf(0x03) > 0) {
                    int sIndex = receiveBuffer.IndexOf(0x01);
                    int eIndex = receiveBuffer.IndexOf(0x03);

                    if(eIndex > sIndex && sIndex + 4 < receiveBuffer.Count && receiveBuffer[sIndex + 3] == currentCommand.id) {
                        currentCommand.receiveExtra = false;
                    }
                }

                if(currentCommand.receiveExtra) return;
            }
            if(receiveBuffer.Count == 0) return;
            // проверка стартового и конечного байтов
            int startIndex = receiveBuffer.IndexOf(0x01);
            int endIndex = receiveBuffer.IndexOf(0x03);

            if(startIndex < 0 || endIndex < 0) return;
            // The packet runs from the first 0x01 to the first 0x03; one shorter than 10 bytes is
            // only logged, yet it is still dropped from the buffer below.
            var buffer = receiveBuffer.GetRange(startIndex, endIndex - startIndex + 1);
            if(buffer.Count >= 10) {
                DebugPacket(buffer);

                // длина пакета
                byte length = (byte)(buffer[1] - 0x20);
                // индекс команды
                byte order = buffer[2];
                // код последней выполненной команды
                byte lastCommand = buffer[3];
                // тело ответа
                var body = buffer.GetRange(4, length - 11);

                // выполнить команду
                if(sentCommands.ContainsKey(order)) {
                    // Status is decoded first, so errorCode, errorFlags and isReceiptOpen are
                    // already set when the command's OnDataReceived sees the body.
                    GetPacketStatus(buffer, sentCommands[order]);
                    sentCommands[order].OnDataReceived(body);
                    sentCommands.Remove(order);
                }
                
                // The queue advances even when the index matches no sent command.
                SendNext();
            } else {
                DebugPacket(buffer);
            }

            receiveBuffer.RemoveRange(0, endIndex + 1);
        }

        /// <summary>
        /// Logs the packet as hex and as decoded text; because filename defaults to Debug.txt,
        /// every call also appends both to that file under persistentDataPath.
        /// </summary>
        public void DebugPacket(List<byte> data, bool sending = false, string filename = null) {
            if(filename == null) filename = "Debug.txt";

            StringBuilder str = new StringBuilder();
            for(int i = 0; i < data.Count; i++) {
                str.Append(data[i].ToString("X2") + " ");
            }

            string title = sending ? "[BT SEND]" : "[BT RECV]";
            string debugStr = string.Format("{0} {1} bytes: {2}", title, data.Count, str);
            Debug.Log(debugStr);
            Debug.Log(encoding.GetString(data.ToArray()));

            if(filename != null) File.AppendAllText(
                Application.persistentDataPath + "/" + filename,
                debugStr + "\n" +
                encoding.GetString(data.ToArray())
            );
        }

        // ищет несинхронизированные чеки в логе и проверяет статус при помощи команды klen
        public void CheckSalesStatus(int before = int.MaxValue) {
            // Walks newest first and checks the latest unfinished sale older than the index before;
            // Finished calls this method again from that sale's place, so sales are checked one by
            // one, each once a pass.
            var salesLog = SalesLog.Load(DateTime.Now);

            // Example: with 5 logged sales and the default before, the scan starts at index 4; if
            // sale 4 is unfinished, its Finished handler calls back with 4 and the next scan
            // starts at 3.
            for(int i = System.Math.Min(before, salesLog.items.Count) - 1; i >= 0; i--) {
                Debug.Log("Check sale " + salesLog.items[i].docNo);
                if(!salesLog.items[i].fin) {
                    CheckKlen(salesLog.items[i], salesLog);
                    break;
                }    
            }
        }

        /// <summary>
        /// Asks the printer about the receipt numbered by the part of docNo after its last '-',
        /// such as 345 for A-12-345, and returns true without waiting for the answer.
        /// </summary>
        public bool CheckKlen(Sale sale, SalesLog salesLog) {
            Debug.Log("CheckKlen");
            string[] items = sale.docNo.Split('-');
            KlenReportCommand klenCmd = new KlenReportCommand(this, Math.GetInt(items[items.Length - 1]));
            klenCmd.Finished += delegate(FiscalPrinterCommand cmd) {
                // The index is taken before the sale may be removed, so the next scan starts just
                // below it either way.
                int index = salesLog.items.IndexOf(sale);
                // Daily log file named by the sale's date in yyyyMMdd form.
                string path = Application.persistentDataPath + "/" + Cloud.account + "/logs/sales_" + sale.dateTime.ToString("yyyyMMdd");
                // Other statuses leave the sale in the log, so it is checked again on the next
                // pass, and the older sales are checked in this one.
                if(klenCmd.status == KlenReportCommand.ReceiptStatus.Canceled || klenCmd.status == KlenReportCommand.ReceiptStatus.Fiscal) {
                    Debug.Log(string.Format("klen status: {0}", klenCmd.status));
                    salesLog.items.Remove(sale);
                    JSON.Save(path, salesLog);

                    sale.fin = true;
                    if(klenCmd.status == KlenReportCommand.ReceiptStatus.Canceled) {
                        sale.st = Sale.Status.Canceled;
                    } else {
                        sale.st = Sale.Status.Finished;   
                    }

                    // Walks backwards so RemoveAt does not shift items still to visit; an item
                    // stays only if the first 15 characters of its itemN, or all of it when
                    // shorter, appear in the report text, and kept items get their record looked
                    // up by item.
                    for(int i = sale.data.Count - 1; i >= 0; i--) {
                        int itemLength = sale.data[i].itemN.Length;
                        if(itemLength > 15) itemLength = 15;
                        
                        if(!klenCmd.data.Contains(sale.data[i].itemN.Substring(0, itemLength))) {
                            Debug.Log("klen data: " + klenCmd.data);
                            Debug.Log("sale remove " + sale.data[i].itemN);
                            sale.data.RemoveAt(i);
                        } else {
                            sale.data[i].soldItem = DB.current.GetRecord<Item>(sale.data[i].item);
                        }
                    }
                    decimal total = (decimal)sale.Total;

                    SalesLog.Add(sale);
                }

                CheckSalesStatus(index);
            };
            klenCmd.Send();

            return true;
        }

        /// <summary>
        /// Reads six status bytes after the first 0x04 in the packet; without a 0x04 nothing is set
        /// on the command and onError is not raised.
        /// </summary>
        protected void GetPacketStatus(List<byte> data, FiscalPrinterCommand command) {
            List<ErrorFlags> errors = new List<ErrorFlags>();

            int statusByteIndex = data.IndexOf(0x04) + 1; // статусный байт ответа
            if (statusByteIndex == 0)
                return;
            byte[] statusBytes = data.GetRange(statusByteIndex, 6).ToArray();
            // BitArray numbers bits from the lowest bit of the first byte, so bit i is bit i % 8
            // of byte i / 8. Example: 0x01 in the third byte sets bit 16, reported as OutOfPaper.
            BitArray bits = new BitArray(statusBytes);
            // Example: a fourth status byte of 0x80 gives errorCode 0, and 0x83 gives 3.
            command.errorCode = (byte)(statusBytes[3] - 0x80); 
            if(command.errorCode != 0) {
                Debug.Log(string.Format("ERROR: {0}", command.errorCode));    
            }
            
            for (int i = 0; i < bits.Length; i++)
            {
                // Bit 19 only ever sets isReceiptOpen to true; this method never clears it.
                if (i == 19 && bits[i]) {
                    command.isReceiptOpen = true;
                }
                // Only positions that are ErrorFlags values are reported, so set bits such as 19
                // are left out of the list.
                if (bits[i] && Enum.IsDefined(typeof(ErrorFlags), i))
                {
                    ErrorFlags flag = (ErrorFlags)i;
                    errors.Add(flag);
                }
            }
            onError.Invoke(errors);
            command.errorFlags = errors;
        }

        /// <summary>
        /// Each value is a bit position in the 48-bit status as numbered by GetPacketStatus;
        /// unlisted values follow the one before, so InvalidCommand is 1 and FMFull is 36.
        /// </summary>
        public enum ErrorFlags {
            SyntaxError = 0,
            InvalidCommand,
            TimeNotSet,
            PrinterError = 4,
            GeneralError,
            SumsOverflow = 8,
            ForbiddenCommand,
            ZeroedMemory,
            CutterError = 13,
            WrongPassword,
            OutOfPaper = 16,
            RunningOutOfPaper,
            OutOfPaperJT,
            RunningOutOfPaperJT = 20,
            ErrorFM = 32,
            BadRecordFM = 34,
            FMAlmostFull,
            FMFull,
            CommonError,
            FMOverFlow = 40
        }
    }
}
