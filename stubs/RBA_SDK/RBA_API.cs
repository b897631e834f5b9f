// Stand-in for the card terminal maker's SDK (RBA_SDK.dll) and the terminal behind it. It is a
// plain terminal: it keeps the parameters, terminal variables (written by MESSAGE_PRINT_TICKET,
// read by MESSAGE_PRINT_FORM), configuration entries (written by MESSAGE_KEYROLL, read by
// MESSAGE_KEYCHECK) and tags the library sets, and gives them back when read. What a card or the
// customer supplies comes from the card script file named by the RBA_CARD_SCRIPT environment
// variable, read at Connect. Its events are raised on the script's own thread, one at a time.
//
// Card script: one step a line; blank lines and lines starting with '#' are skipped.
//   param PARAMETER value    the terminal reports value for PARAMETER (a name or a number)
//   var NAME value           a terminal variable; a value "@PARAMETER" reads as the value the
//                            library last set in PARAMETER (the amount it sent, for instance)
//   config GROUP KEY value   a configuration entry
//   tag MESSAGE NUMBER text  a tag (the UTF-8 bytes of text) that comes with MESSAGE
//   wait MESSAGE             wait until the library has sent MESSAGE (after the one last waited for)
//   event MESSAGE            raise pinpadHandler(MESSAGE) and wait for it to return
//   sleep MILLISECONDS       let time pass (a customer takes a moment to sign or press a key)
// A value is the rest of the line and may be empty. MESSAGE is a name or a number. The steps
// before the first wait, event or sleep hold before Connect returns.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace RBA_SDK
{
    public static class RBA_API
    {
        public class RBASDK : IDisposable
        {
            private const CONNECTION_STATUS NotConnected = 0;
            private const CONNECTION_STATUS Connected = (CONNECTION_STATUS)1;

            private readonly object gate = new object();
            private readonly Dictionary<PARAMETER_ID, Values> parameters = new Dictionary<PARAMETER_ID, Values>();
            private readonly Dictionary<MESSAGE_ID, Queue<KeyValuePair<int, byte[]>>> tags = new Dictionary<MESSAGE_ID, Queue<KeyValuePair<int, byte[]>>>();
            private readonly Dictionary<string, string> variables = new Dictionary<string, string>();
            private readonly Dictionary<string, string> configuration = new Dictionary<string, string>();
            private readonly List<MESSAGE_ID> sent = new List<MESSAGE_ID>();
            private int waited;
            private bool connected;

            // Counts connects and disconnects; a card script runs while its connection lasts.
            private int connection;

            public RBASDK(string name)
            {
            }

            public PinPadMessageHandler pinpadHandler { get; set; }

            public DisconnectHandler disconnectHandler { get; set; }

            public ERROR_ID Connect(SETTINGS_COMMUNICATION settings)
            {
                var path = Environment.GetEnvironmentVariable("RBA_CARD_SCRIPT");
                var steps = (string.IsNullOrEmpty(path) ? new string[0] : File.ReadAllLines(path))
                    .Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith("#")).ToList();
                lock (gate)
                {
                    connected = true;
                    var current = ++connection;
                    sent.Clear();
                    waited = 0;
                    var first = steps.FindIndex(step => step.StartsWith("wait ") || step.StartsWith("event ") || step.StartsWith("sleep "));
                    foreach (var step in steps.Take(first < 0 ? steps.Count : first))
                    {
                        Apply(step);
                    }

                    new Thread(() => Run(steps.Skip(first < 0 ? steps.Count : first), current)) { IsBackground = true }.Start();
                }

                return ERROR_ID.ERROR_OK;
            }

            public ERROR_ID Disconnect()
            {
                lock (gate)
                {
                    connected = false;
                    connection++;
                    Monitor.PulseAll(gate);
                }

                return ERROR_ID.ERROR_OK;
            }

            public ERROR_ID SetCommTimeouts(SETTINGS_COMM_TIMEOUTS timeouts)
            {
                return ERROR_ID.ERROR_OK;
            }

            public CONNECTION_STATUS GetConnectionStatus()
            {
                lock (gate)
                {
                    return connected ? Connected : NotConnected;
                }
            }

            public ERROR_ID ProcessMessage(MESSAGE_ID messageId)
            {
                lock (gate)
                {
                    switch (messageId)
                    {
                        case MESSAGE_ID.MESSAGE_PRINT_FORM:
                            string variable;
                            variables.TryGetValue(First(PARAMETER_ID.PARAM_FORM_NAME), out variable);
                            if (variable != null && variable.StartsWith("@"))
                            {
                                variable = First((PARAMETER_ID)Enum.Parse(typeof(PARAMETER_ID), variable.Substring(1)));
                            }

                            Set(PARAMETER_ID.PARAM_REQUEST_DATA, variable ?? string.Empty);
                            break;
                        case MESSAGE_ID.MESSAGE_PRINT_TICKET:
                            variables[First(PARAMETER_ID.PARAM_PRINT_TICKET_TYPE)] = First(PARAMETER_ID.PARAM_PRINT_TICKET_FORMAT);
                            Set(PARAMETER_ID.PARAM_PRINT_TICKET_REQUEST_DATA, First(PARAMETER_ID.PARAM_PRINT_TICKET_FORMAT));
                            break;
                        case MESSAGE_ID.MESSAGE_KEYCHECK:
                            string entry;
                            parameters.Remove(PARAMETER_ID.PARAM_KEYCHECK_HASHVALUE);
                            if (configuration.TryGetValue(Key(First(PARAMETER_ID.PARAM_KEYCHECK_GROUP_INDEX), First(PARAMETER_ID.PARAM_KEYCHECK_KEY_INDEX)), out entry))
                            {
                                Set(PARAMETER_ID.PARAM_KEYCHECK_HASHVALUE, entry);
                            }

                            break;
                        case MESSAGE_ID.MESSAGE_KEYROLL:
                            var groups = All(PARAMETER_ID.PARAM_KEYPAD_PIN_GROUP_INDEX);
                            var keys = All(PARAMETER_ID.PARAM_KEYPAD_PIN_KEY_INDEX);
                            var values = All(PARAMETER_ID.PARAM_KEYROLL_KEY);
                            for (var i = 0; i < values.Count; i++)
                            {
                                configuration[Key(groups[i], keys[i])] = values[i];
                            }

                            break;
                    }

                    sent.Add(messageId);
                    Monitor.PulseAll(gate);
                }

                return ERROR_ID.ERROR_OK;
            }

            public ERROR_ID SendCustomMessage(string message, bool wait)
            {
                return ERROR_ID.ERROR_OK;
            }

            public void SetParam(PARAMETER_ID parameterId, string value)
            {
                lock (gate)
                {
                    Set(parameterId, value);
                }
            }

            public void AddParam(PARAMETER_ID parameterId, string value)
            {
                lock (gate)
                {
                    Values values;
                    if (!parameters.TryGetValue(parameterId, out values))
                    {
                        parameters[parameterId] = values = new Values();
                    }

                    values.Add(value);
                }
            }

            public void ResetParam(PARAMETER_ID parameterId)
            {
                lock (gate)
                {
                    parameters.Remove(parameterId);
                }
            }

            /// <summary>
            /// Each read moves on to the next value of the parameter; the last one stays readable.
            /// </summary>
            public string GetParam(PARAMETER_ID parameterId)
            {
                lock (gate)
                {
                    Values values;
                    if (!parameters.TryGetValue(parameterId, out values) || values.Count == 0)
                    {
                        return string.Empty;
                    }

                    var value = values[Math.Min(values.Read, values.Count - 1)];
                    values.Read = Math.Min(values.Read + 1, values.Count);
                    return value;
                }
            }

            public string GetParam(PARAMETER_ID parameterId, out ERROR_ID errorId)
            {
                errorId = ERROR_ID.ERROR_OK;
                return GetParam(parameterId);
            }

            /// <summary>
            /// The length of the next value not read yet, 0 when all are read.
            /// </summary>
            public int GetParamLen(PARAMETER_ID parameterId)
            {
                lock (gate)
                {
                    Values values;
                    return parameters.TryGetValue(parameterId, out values) && values.Read < values.Count ? values[values.Read].Length : 0;
                }
            }

            public StringBuilder GetMutableParam(PARAMETER_ID parameterId)
            {
                lock (gate)
                {
                    return parameters.ContainsKey(parameterId) ? new StringBuilder(GetParam(parameterId)) : null;
                }
            }

            public void LockParam()
            {
                Monitor.Enter(gate);
            }

            public void UnlockParam()
            {
                Monitor.Exit(gate);
            }

            public void AddTagParam(MESSAGE_ID messageId, int tag, byte[] value)
            {
                lock (gate)
                {
                    Tags(messageId).Enqueue(new KeyValuePair<int, byte[]>(tag, value));
                }
            }

            public void AddTagParam(MESSAGE_ID messageId, int tag, bool append, byte[] value)
            {
                AddTagParam(messageId, tag, value);
            }

            public void AddTagParam(MESSAGE_ID messageId, int tag, string value)
            {
                AddTagParam(messageId, tag, Encoding.UTF8.GetBytes(value));
            }

            public void AddTagParam(MESSAGE_ID messageId, int tag, bool append, string value)
            {
                AddTagParam(messageId, tag, value);
            }

            public void ResetTagParam()
            {
                lock (gate)
                {
                    tags.Clear();
                }
            }

            public void ResetTagParam(MESSAGE_ID messageId)
            {
                lock (gate)
                {
                    tags.Remove(messageId);
                }
            }

            public int GetTagParamLen(MESSAGE_ID messageId)
            {
                lock (gate)
                {
                    return Tags(messageId).Count > 0 ? Tags(messageId).Peek().Value.Length : 0;
                }
            }

            /// <summary>
            /// Takes the next tag of the message and returns its number.
            /// </summary>
            public int GetTagParam(MESSAGE_ID messageId, out byte[] value)
            {
                lock (gate)
                {
                    var tag = Tags(messageId).Dequeue();
                    value = tag.Value;
                    return tag.Key;
                }
            }

            public void Dispose()
            {
                Disconnect();
            }

            private static string Key(string group, string key)
            {
                return group + "\n" + key;
            }

            private void Set(PARAMETER_ID parameterId, string value)
            {
                parameters[parameterId] = new Values { value };
            }

            private string First(PARAMETER_ID parameterId)
            {
                Values values;
                return parameters.TryGetValue(parameterId, out values) && values.Count > 0 ? values[0] : string.Empty;
            }

            private Values All(PARAMETER_ID parameterId)
            {
                Values values;
                return parameters.TryGetValue(parameterId, out values) ? values : new Values();
            }

            private Queue<KeyValuePair<int, byte[]>> Tags(MESSAGE_ID messageId)
            {
                Queue<KeyValuePair<int, byte[]>> queue;
                if (!tags.TryGetValue(messageId, out queue))
                {
                    tags[messageId] = queue = new Queue<KeyValuePair<int, byte[]>>();
                }

                return queue;
            }

            /// <summary>
            /// Sets what a card script step says the terminal holds (param, var, config, tag).
            /// </summary>
            private void Apply(string step)
            {
                var count = step.StartsWith("config ") || step.StartsWith("tag ") ? 4 : 3;
                var words = step.Split(new[] { ' ' }, count);
                var value = words.Length == count ? words[count - 1] : string.Empty;
                switch (words[0])
                {
                    case "param":
                        Set((PARAMETER_ID)Enum.Parse(typeof(PARAMETER_ID), words[1]), value);
                        break;
                    case "var":
                        variables[words[1]] = value;
                        break;
                    case "config":
                        configuration[Key(words[1], words[2])] = value;
                        break;
                    case "tag":
                        Tags((MESSAGE_ID)Enum.Parse(typeof(MESSAGE_ID), words[1])).Enqueue(new KeyValuePair<int, byte[]>(int.Parse(words[2]), Encoding.UTF8.GetBytes(value)));
                        break;
                    default:
                        throw new FormatException("Unknown card script step: " + step);
                }
            }

            private void Run(IEnumerable<string> steps, int current)
            {
                try
                {
                    foreach (var step in steps)
                    {
                        var words = step.Split(' ');
                        if (words[0] == "sleep")
                        {
                            Thread.Sleep(int.Parse(words[1]));
                            continue;
                        }

                        lock (gate)
                        {
                            if (connection != current)
                            {
                                return;
                            }

                            if (words[0] == "wait")
                            {
                                var message = (MESSAGE_ID)Enum.Parse(typeof(MESSAGE_ID), words[1]);
                                while (connection == current && sent.IndexOf(message, waited) < 0)
                                {
                                    Monitor.Wait(gate);
                                }

                                waited = sent.IndexOf(message, waited) + 1;
                                continue;
                            }

                            if (words[0] != "event")
                            {
                                Apply(step);
                                continue;
                            }
                        }

                        pinpadHandler?.Invoke((MESSAGE_ID)Enum.Parse(typeof(MESSAGE_ID), words[1]));
                    }
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine("Card script stopped: " + exception);
                }
            }

            private class Values : List<string>
            {
                public int Read;
            }
        }
    }
}
