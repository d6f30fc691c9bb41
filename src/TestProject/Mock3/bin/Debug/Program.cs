using System;
using System.Net.Http;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Net;
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;
using System.Web;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;

namespace Mock3
{
    class Program
    {
        /// <summary>
        /// One shared instance, so successive RandomString calls draw from a single sequence
        /// instead of each building its own generator.
        /// </summary>
        static Random random = new Random();
        /// <summary>
        /// Default timeout in seconds; Main passes its own value on every call.
        /// </summary>
        public const double DEFAULT_TIMEOUT = 0.2;
        static JObject HttpGetSync(string uri, double timeout = DEFAULT_TIMEOUT)
        {
            HttpClient client = new HttpClient();
            // The timeout is in seconds, so 2.0 allows two seconds before the request is
            // cancelled.
            client.Timeout = TimeSpan.FromSeconds(timeout);
            String response = "";
            Stopwatch sw = new Stopwatch();

            try
            {
                sw.Start();
                // Blocking on .Result wraps failures in AggregateException, which is why a catch
                // below inspects InnerException.
                HttpResponseMessage result = client.GetAsync(String.Format("http://127.0.0.1:8080/{0}", uri)).Result;

                // Any status other than 200 ends the run with both forms of the code, for example
                // 404 (NotFound).
                if (result.StatusCode != HttpStatusCode.OK)
                {
                    Exit(String.Format("요청 : {0} \t서버가 오류 코드를 응답했습니다. 응답 코드 : {1} ({2})", uri, (int)result.StatusCode, result.StatusCode));
                }

                response = result.Content.ReadAsStringAsync().Result;

                // A body of three characters or fewer, such as "" or "{}", is logged as no
                // response and gives null without being parsed.
                if (response.Length > 3)
                {
                    JObject jo = JObject.Parse(response);
                    // Replies slower than 800 ms also log the elapsed time; the JSON is flattened
                    // onto one line by stripping CRLF and double spaces.
                    if (sw.ElapsedMilliseconds > 800)
                    {
                        Console.WriteLine(String.Format("요청 : {0}\t 응답 : {1}, 응답 소요시간 : {2} 밀리초", uri, jo.ToString().Replace("\r\n", "").Replace("  ", ""), sw.ElapsedMilliseconds));
                    }
                    else
                    {
                        Console.WriteLine(String.Format("요청 : {0}\t 응답 : {1}", uri, jo.ToString().Replace("\r\n", "").Replace("  ", "")));
                    }
                    client.Dispose();
                    return jo;
                }
                else
                {
                    if (sw.ElapsedMilliseconds > 800)
                    {
                        Console.WriteLine(String.Format("요청 : {0}\t 응답 : 없음, 응답 소요시간 : {1} 밀리초", uri, sw.ElapsedMilliseconds));
                    }
                    else
                    {
                        Console.WriteLine(String.Format("요청 : {0}\t 응답 : 없음", uri));
                    }

                    client.Dispose();
                    return null;
                }
            }
            catch (TaskCanceledException)
            {
                Exit("서버가 응답하지 않거나 응답이 느립니다.");
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                // response already holds the raw body read before parsing failed, so the message
                // shows exactly what the server sent.
                Exit(String.Format("요청 : {0} \t정상적인 JSON 형식이 아닙니다. Response : {1}", uri, response));
            }
            catch (AggregateException ex)
            {
                if(ex.InnerException is TaskCanceledException)
                {
                    // The message depends on the timeout: create's 2.0 reports a two-second limit,
                    // while add and fetch at 1.0 report that an immediate reply was required.
                    if(timeout > 1.0)
                    {
                        Exit(String.Format("요청 : {0} \t서버가 응답하지 않거나 응답이 느립니다. 요구되는 응답시간 : {1} 초 이내", uri, timeout));
                    }
                    else
                    {
                        Exit(String.Format("요청 : {0} \t서버가 응답하지 않거나 응답이 느립니다. 요구되는 응답시간 : 즉시 응답", uri));
                    }
                }
                else if (ex.InnerException is Newtonsoft.Json.JsonReaderException)
                {
                    Exit(String.Format("요청 : {0} \t정상적인 JSON 형식이 아닙니다. Response : {1}", uri, response));
                }
                else
                {
                    Exit(String.Format("요청 : {0} \t{1}", uri, ex.InnerException.Message));
                }
            }
            catch (Exception ex)
            {
                Exit(String.Format("요청 : {0} \t{1}", uri, ex.Message));
            }
            // Reached only if Exit returns, and Exit terminates the process.
            return null;
        }

        /// <summary>
        /// DeepEquals compares structure, so property order is ignored but value types matter: "1"
        /// and 1 differ.
        /// </summary>
        static void CheckResultJson(JObject expected, JObject result)
        {
            if(!JToken.DeepEquals(expected, result))
            {
                Exit(String.Format("응답 Result 값이 일치하지 않습니다. Expected Result : {0}, but Yours : {1}", expected, result));
            }
        }

        /// <summary>
        /// Prints the failure prefix and terminates at once with exit code 0, so no caller code
        /// after a call to Exit runs.
        /// </summary>
        static void Exit(String message)
        {
            Console.WriteLine("테스트 실패! : " + message);
            Environment.Exit(0);
        }

        static void Main(string[] args)
        {
            try
            {
                //아이템 생성
                String key = RandomString(8);
                // The server must call port 8011 at /create with exactly id=100a, and it receives
                // {"key": key} in reply.
                Microservice create = new Microservice("create", 8011);
                create.input.Add("id", "100a");
                create.output.Add("key", key);
                create.Start();

                // add expects the same random key that create returned, so it passes only if the
                // server forwards create's output into this call.
                Microservice add = new Microservice("add", 8012);
                add.input.Add("id", "100a");
                add.input.Add("key", key);
                add.input.Add("data", "data0001");
                add.Start();

                // fetch's input is empty, so any query parameter fails the count check; it replies
                // {"total": "1"} with the value as a string.
                Microservice fetch = new Microservice("fetch", 8013);
                fetch.output.Add("total", "1");
                fetch.Start();



                Console.WriteLine("테스트를 시작합니다.");
                Thread.Sleep(1000);
                Console.WriteLine("1. State 수행 요청 : create");
                // The return value is ignored; the outcome rests on the endpoint's own checks and
                // on call_count.
                HttpGetSync("create", 2.0);
                // This only shows the endpoint was hit; exact parameters are enforced inside
                // HandleRequest.
                if(create.call_count == 0)
                {
                    Console.WriteLine("Microservice가 호출되지 않았습니다");
                    Environment.Exit(0);
                }

                Console.WriteLine("----------------------------------------------------------------------");
                Console.WriteLine("2. State 수행 요청 : add");

                HttpGetSync("add", 1.0);
                if (add.call_count == 0)
                {
                    Console.WriteLine("Microservice가 호출되지 않았습니다");
                    Environment.Exit(0);
                }

                Console.WriteLine("----------------------------------------------------------------------");
                Console.WriteLine("3. State 수행 요청 : fetch");

                HttpGetSync("fetch", 1.0);
                if (fetch.call_count == 0)
                {
                    Console.WriteLine("Microservice가 호출되지 않았습니다");
                    Environment.Exit(0);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception : " + e.ToString());
                Console.WriteLine("테스트에 실패했습니다!");
                Environment.Exit(0);
            }

            Console.WriteLine("테스트에 성공했습니다!");
            Environment.Exit(0);
        }

        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijkslmnopqrstuvwxyz0123456789";
            // Each of the length positions picks a character from chars independently, so a length
            // of 8 gives eight random characters.
            return new string(Enumerable.Repeat(chars, length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }
    }

    /// <summary>
    /// One fake endpoint per instance: input holds the expected query and output the JSON reply,
    /// while inputlist and outputlist, when filled, supply different data for each call in order.
    /// </summary>
    class Microservice
    {
        public static List<String> CallHistory = new List<String>();
        public String name;
        public int port;
        /// <summary>
        /// Maximum number of calls allowed; with the default of 1, a second call ends the process.
        /// </summary>
        public int count = 1;

        public Dictionary<String, Object> input = new Dictionary<string, object>();
        public Dictionary<String, Object> output = new Dictionary<string, object>();

        //실행횟수별로 반환 JSON을 다르게 하기 위한 리스트
        public List<Dictionary<String, Object>> inputlist = new List<Dictionary<String, Object>>();
        public List<Dictionary<String, Object>> outputlist = new List<Dictionary<String, Object>>();

        /// <summary>
        /// Incremented before validation, so during Response it counts the current call, starting
        /// at 1.
        /// </summary>
        public int call_count = 0;
        private HttpListener listener = null;
        /// <summary>
        /// Milliseconds to wait after validation and before replying.
        /// </summary>
        public int Delay = 0;

        public Microservice(String name, int port, int count = 1)
        {
            this.name = name;
            this.port = port;
            this.count = count;
        }

        /// <summary>
        /// The listener starts synchronously, so the port accepts connections once Start returns;
        /// the loop runs on a new thread, which is a foreground thread by default.
        /// </summary>
        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();

            Thread newThread = new Thread(() => {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        HandleRequest(context);
                    }
                }
                catch
                {

                }
            });
            newThread.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }


        private void HandleRequest(HttpListenerContext httpContext)
        {
            HttpListenerRequest request = httpContext.Request;
            String path = request.Url.Segments[1].TrimEnd('/').ToLower();
            NameValueCollection nameValueCollection = HttpUtility.ParseQueryString(request.Url.Query);

            if (path == name)
            {
                Dictionary<string, object> inputdata;
                // An empty inputlist reuses input for every call; otherwise the nth call, with
                // call_count still at n-1, takes inputlist[n-1].
                if(inputlist.Count == 0)
                {
                    inputdata = input;
                }
                else
                {
                    inputdata = inputlist[call_count];
                }

                call_count++;

                // With count 1, the second request raises call_count to 2 and ends the run.
                if (call_count > count)
                {
                    WrongCallCount();
                }

                // The number of parameters must match first; then each key must exist and its
                // ToString value must equal the query value.
                if (nameValueCollection.Count != inputdata.Count)
                {
                    WrongQuery(request.Url.OriginalString,inputdata);
                }
                else
                {
                    foreach(string key in nameValueCollection)
                    {
                        if (!inputdata.ContainsKey(key))
                        {
                            WrongQuery(request.Url.OriginalString, inputdata);
                        }
                        else if (inputdata[key].ToString() != nameValueCollection[key])
                        {
                            WrongQueryValue(key, nameValueCollection[key], inputdata[key].ToString());
                        }
                    }
                }
                
                Thread.Sleep(Delay);
                Console.WriteLine(string.Format("[{0}] ", request.Url));
                Response(httpContext.Response);
            }
            else
            {
                Console.WriteLine(string.Format("[{0}] ", request.Url));
                WrongApi(request.Url.OriginalString, name);
            }
        }

        /// <summary>
        /// Picks output, or outputlist[call_count-1] so that the first call uses entry 0, then
        /// sends it as UTF-8 JSON and closes the response.
        /// </summary>
        private void Response(HttpListenerResponse response)
        {
            Dictionary<String, Object> outputdata;

            if (outputlist.Count == 0)
            {
                outputdata = output;
            }
            else
            {
                outputdata = outputlist[call_count-1];
            }

            JObject jObject = JObject.FromObject(outputdata);
            Console.WriteLine(jObject.ToString());
            byte[] buffer = Encoding.UTF8.GetBytes(jObject.ToString());
            response.OutputStream.Write(buffer, 0, buffer.Length);
            response.StatusCode = (int)HttpStatusCode.OK;
            response.Close();
        }

        /// <summary>
        /// Entries are used in the order they were added: the nth added entry answers the nth call.
        /// </summary>
        public void AddOutIncrement(Dictionary<String, Object> outputdata)
        {
            outputlist.Add(outputdata);
        }

        public void AddInputIncrement(Dictionary<String, Object> inputdata)
        {
            inputlist.Add(inputdata);
        }

        void WrongApi(String wrong, String api)
        {
            Console.WriteLine("API가 올바르지 않습니다 : " + wrong + ", " + api + "이어야 합니다");
            Environment.Exit(0);
        }

        void WrongQuery(String wrong, Dictionary<String, Object> inputdata)
        {
            // A collection from ParseQueryString renders as URL-encoded key=value&... in ToString,
            // so the message shows the expected query, such as id=100a&key=....
            NameValueCollection nameValueCollection = HttpUtility.ParseQueryString(string.Empty);

            foreach (var pair in inputdata)
            {
                Console.WriteLine(String.Format("{0} add {1}", pair.Key, pair.Value.ToString()));
                nameValueCollection.Add(pair.Key, pair.Value.ToString());
            }

            Console.WriteLine("Query String이 올바르지 않습니다 : " + wrong + ", " + nameValueCollection.ToString() + "이어야 합니다");
            Environment.Exit(0);
        }

        void WrongCallCount()
        {
            // Reports the count that was reached against the allowed maximum.
            Console.WriteLine(
                "Microservice 호출 횟수를 초과했습니다, " +
                "호출 횟수 : " + call_count + ", " +
                "최대 호출 횟수 : " + count
                );
            Environment.Exit(0);
        }

        void WrongQueryValue(String key, String wrong, String good)
        {
            Console.WriteLine(key+"에 대한 쿼리 값이 일치하지 않습니다 : " + wrong + ", " + good + "이어야 합니다");
            Environment.Exit(0);
        }
    }
}
