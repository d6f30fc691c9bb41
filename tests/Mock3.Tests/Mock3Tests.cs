using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Mock3.Tests
{
    // Runs the built stand-in back end and Mock3 as processes, as a user does; the ports are fixed, so these tests run one at a time.
    public class Mock3Tests
    {
        /// <summary>
        /// Mock3's last line on a passing run; the success test expects the trimmed output to end
        /// with it, and the failure tests expect it absent.
        /// </summary>
        const String Success = "테스트에 성공했습니다!";

        static JObject States()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "states.json")));
        }

        static Process Start(params String[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            // The first argument names a DLL beside the test binaries, run through dotnet;
            // ArgumentList passes each remaining argument as one, even with spaces.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, args[0]));
            foreach (String arg in args.Skip(1))
            {
                info.ArgumentList.Add(arg);
            }
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            return Process.Start(info);
        }

        // Starts the back end on the given states, unless they are null, then runs Mock3 and returns all that it printed.
        static String RunMock3(JObject states)
        {
            Process backEnd = null;
            // GetTempFileName creates the file even when states is null, so finally always has one
            // to delete.
            String file = Path.GetTempFileName();
            try
            {
                if (states != null)
                {
                    File.WriteAllText(file, states.ToString());
                    backEnd = Start("BackEnd.dll", file);
                    // The back end prints one line after its listener starts, so reading it keeps
                    // Mock3 from calling before port 8080 is open.
                    backEnd.StandardOutput.ReadLine();
                }
                Process mock3 = Start("Mock3.dll");
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // child.
                String output = mock3.StandardOutput.ReadToEnd();
                mock3.WaitForExit();
                return output;
            }
            finally
            {
                if (backEnd != null)
                {
                    // The back end loops forever, so it is killed with its process tree, freeing
                    // port 8080 for the next test.
                    backEnd.Kill(true);
                    backEnd.WaitForExit();
                }
                File.Delete(file);
            }
        }

        static bool HasLineStartingWith(String output, String start)
        {
            // Lines may keep a trailing '\r' after splitting on '\n', which does not matter since
            // only their starts are compared.
            return output.Split('\n').Any(line => line.StartsWith(start));
        }

        [Fact]
        public void RunsCreateAddFetchAndSucceeds()
        {
            String output = RunMock3(States());

            // Captures the key returned by create, so the expected add URL can contain it; it is
            // empty if nothing matches.
            String key = Regex.Match(output, "\"key\": \"(\\w+)\"").Groups[1].Value;
            int create = output.IndexOf("[http://127.0.0.1:8011/create?id=100a] ");
            int add = output.IndexOf(String.Format("[http://127.0.0.1:8012/add?id=100a&key={0}&data=data0001] ", key));
            int fetch = output.IndexOf("[http://127.0.0.1:8013/fetch] ");
            // If add or fetch is missing, its index is -1 and this ordering check fails.
            Assert.True(create >= 0 && create < add && add < fetch, output);
            Assert.EndsWith(Success, output.TrimEnd());
        }

        [Theory]
        [InlineData("http://127.0.0.1:8012/add?id=100a&key={key}&data=data0002", "data에 대한 쿼리 값이 일치하지 않습니다 : data0002, data0001이어야 합니다")]
        [InlineData("http://127.0.0.1:8012/add?id=100a&key={key}", "Query String이 올바르지 않습니다")]
        [InlineData("http://127.0.0.1:8012/adds?id=100a&key={key}&data=data0001", "API가 올바르지 않습니다 : ")]
        [InlineData("http://127.0.0.1:8011/create?id=100a", "Microservice 호출 횟수를 초과했습니다, 호출 횟수 : 2, 최대 호출 횟수 : 1")]
        public void CatchesABackEndThatCallsAddWrongly(String add, String expected)
        {
            JObject states = States();
            // Only the add URL changes; the back end fills {key} from the fields that create
            // returned.
            states["add"] = add;

            String output = RunMock3(states);

            Assert.True(HasLineStartingWith(output, expected), output);
            Assert.DoesNotContain(Success, output);
        }

        [Fact]
        public void ReportsABackEndThatDoesNotAnswer()
        {
            // With no back end running, Mock3's first request, create, fails.
            Assert.True(HasLineStartingWith(RunMock3(null), "테스트 실패! : 요청 : create"));

            JObject states = States();
            // Without a fetch entry, the back end answers 404.
            states.Remove("fetch");
            Assert.Contains("서버가 오류 코드를 응답했습니다. 응답 코드 : 404 (NotFound)", RunMock3(states));
        }
    }
}
