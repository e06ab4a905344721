/*
 * Parses a comma-separated key=value connection string into a stored username and password, and
 * keeps a multicast progress callback that Test invokes once with (100, 100). The credentials stay
 * empty strings until Connect finds the matching keys. Disconnect does nothing.
 */
using System;
using System.Collections.Generic;
namespace EWSCOMServer
{
    class UnusedClass
    {
        private string username = "";

        private string password = "";

        public delegate void ProgressChangeHandler(int CurrentRecord, int TotalRecords);

        private UnusedClass.ProgressChangeHandler progressCallback;

        public void Connect(string ConnectionString, bool KeepAlive)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            string[] array = ConnectionString.Split(new char[]
		{
			','
		});
            string[] array2 = array;
            for (int i = 0; i < array2.Length; i++)
            {
                string text = array2[i];
                // Each pair is split on every '=' and only the first two pieces are kept, so
                // "password=a=b" stores "a". A pair without '=' throws IndexOutOfRangeException,
                // and a repeated key throws ArgumentException from Dictionary.Add.
                dictionary.Add(text.Split(new char[]
				{
					'='
				})[0], text.Split(new char[]
				{
					'='
				})[1]);
            }
            if (dictionary.ContainsKey("username"))
            {
                this.username = dictionary["username"];
            }
            if (dictionary.ContainsKey("password"))
            {
                this.password = dictionary["password"];
            }
        }

        public void Disconnect()
        {
        }

        public void Test(string TestArguments)
        {
            if (this.progressCallback != null)
            {
                this.progressCallback(100, 100);
            }
        }

        public void RegisterProgressEvent(UnusedClass.ProgressChangeHandler callback)
        {
            if (callback != null)
            {
                // Null callbacks are ignored. Delegates combine, so registering one handler twice
                // makes it run twice per Test until it is removed twice.
                this.progressCallback += callback;
            }
        }

        public void UnRegisterProgressEvent(UnusedClass.ProgressChangeHandler callback)
        {
            if (callback != null)
            {
                this.progressCallback -= callback;
            }
        }
    }
}
