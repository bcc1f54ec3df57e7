/*
 * Stores and loads values in Redis, under string keys or hash fields, either as BinaryFormatter
 * bytes or as UTF-8 JSON. Compress and Decompress apply GZip to the compressed forms. Each reader
 * decodes only the format its matching writer produces. Binary reads admit only types reachable
 * from the requested one, through RequestedTypeBinder. JSONGetCompressed also keeps the
 * decompressed JSON in a local file, which JSONGetCompressedFileCheck reads when Redis throws.
 * Deserialization failures are logged and returned as default(T), the same result as a missing
 * key.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using log4net.Repository;
using log4net;
using StackExchange.Redis;

namespace MailSignatureAzure
{
    public static class StackExchangeRedisExtensions
    {
        // Private read only variables
        static readonly ILog m_log = LogManager.GetLogger(typeof(StackExchangeRedisExtensions));

        /// <summary>
        /// Size in bytes (64 KiB) of the BufferedStream placed around the GZipStream in both
        /// Compress and Decompress.
        /// </summary>
        static int BUFFER_SIZE = 65536;

        /// <summary>
        /// GZip-compresses the whole input and logs the sizes in whole KB and the output as a whole
        /// percentage of the input: 204800 bytes in and 40960 out log Start=200KB, End40KB and
        /// %=20. The input must be non-empty, since the percentage divides by its length.
        /// </summary>
        public static byte[] Compress(byte[] inputData)
        {
            // Cannot used using due to xml reference bug
            var ds = new MemoryStream();

            try
            {
                // Disposing the BufferedStream flushes it into the GZipStream and disposes that,
                // which writes the GZip trailer and closes ds. ToArray must therefore come after
                // this block, and it still works on the closed MemoryStream.
                using (var bs = new BufferedStream(new GZipStream(ds, CompressionMode.Compress), BUFFER_SIZE))
                {
                    bs.Write(inputData, 0, inputData.Length);
                }

                byte[] outputData = ds.ToArray();

                int intout = outputData.Length;
                int intIn = inputData.Length;
                int intinK = intIn / 1024;
                int intoutK = intout / 1024;
                
                // 100L keeps the product in long, so an output above about 21 MB does not overflow
                // int before the division.
                var percentage = (100L * intout / intIn).ToString();
                m_log.Info("Compresed redis String:Start=" + intinK + "KB:End" + intoutK + "KB:%=" + percentage);

                return outputData;
            }
            finally
            {
                if (ds != null)
                    ds.Dispose();
            }
        }

        /// <summary>
        /// The input must be GZip data as Compress produces it; otherwise GZipStream throws, and
        /// nothing here catches that.
        /// </summary>
        public static byte[] Decompress(byte[] inputData)
        {
            using (var inputStream = new MemoryStream(inputData))
            using (var outputStream = new MemoryStream())
            {
                using (var bs = new BufferedStream(new GZipStream(inputStream, CompressionMode.Decompress), BUFFER_SIZE))
                {
                    bs.CopyTo(outputStream);
                }
                return outputStream.ToArray();
            }           
        }

        /// <summary>
        /// Reads the uncompressed binary form written by Set. Through strHash it also returns the
        /// Base64 SHA-1 of the stored bytes, or "" for a missing key, so the hash follows the bytes
        /// held in Redis rather than the object's GetHashCode.
        /// </summary>
        public static T GetWithHash<T>(this IDatabase cache, string key, ref string strHash)
        {
            var bytes = (byte[])cache.StringGet(key);

            if (bytes == null)
            {                
                m_log.Warn("Get:String Get returned null data:" + key);
                strHash = "";
                
            } else
            {
                using (var sha = new System.Security.Cryptography.SHA1CryptoServiceProvider())
                {
                    strHash = Convert.ToBase64String(sha.ComputeHash(bytes));
                }
            }

            return Deserialize<T>(bytes);

        }

        /// <summary>
        /// Returns GetHashCode as a decimal string. For a type that does not override GetHashCode,
        /// this depends on the instance rather than its contents, and it can never equal the
        /// 28-character Base64 SHA-1 from GetWithHash.
        /// </summary>
        public static string CalculateCacheHash(object o)
        {
            return o.GetHashCode().ToString();
        }

        public static T Get<T>(this IDatabase cache, string key)
        {
            return Deserialize<T>((byte[])cache.StringGet(key));
        }


        /// <summary>
        /// Reads the form written by SetCompressedXXXXX by decompressing and then
        /// binary-deserializing it. It logs three timings: the Compress field holds decompression
        /// time and the Redis field covers only the fetch. A missing key returns default(T) before
        /// any timing is logged.
        /// </summary>
        public static T GetCompressedXXXXX<T>(this IDatabase cache, string key)
        {
            DateTime start = DateTime.Now;

            m_log.Info("GetCompressed:Getting String:" + key);

            var task = cache.StringGetAsync(key);
            // Wait blocks this thread until the asynchronous read completes, so the method is
            // synchronous.
            var bytes = (byte[])cache.Wait(task);

            if (bytes == null)
            {
                m_log.Warn("GetCompressed:String Get returned null data:" + key);
                return default(T);
            }

            DateTime redisReceived = DateTime.Now;

            byte[] decompressed = Decompress(bytes);

            DateTime DecompressComplete = DateTime.Now;

            T ret = Deserialize<T>(decompressed);

            DateTime DeserializeComplete = DateTime.Now;

            TimeSpan RedisTotalTime = redisReceived - start;
            TimeSpan RedisDecompressed = DecompressComplete - redisReceived;
            TimeSpan RedisDeserialized = DeserializeComplete - DecompressComplete;

            m_log.Info("GetCompressed:Finished String:" + key + 
                ":Redis=" +  RedisTotalTime.TotalMilliseconds + 
                ":Compress=" + RedisDecompressed.TotalMilliseconds +
                ":Serial=" +  RedisDeserialized.TotalMilliseconds   );

            return ret;
        }

        /// <summary>
        /// A null value writes nothing, leaving any existing value under the key in place.
        /// </summary>
        public static void SetCompressedXXXXX(this IDatabase cache, string key, object value)
        {
            DateTime start = DateTime.Now;

            var rawData = Serialize(value);
            DateTime serializeComplete = DateTime.Now;

            if (rawData == null)
            {
                m_log.Warn("SetCompressed:String Set called with null data:" + key);
                return; 

            }

            var compressed = Compress(rawData);
            DateTime compressComplete = DateTime.Now;

            cache.StringSet(key, compressed);

            DateTime setComplete = DateTime.Now;

            TimeSpan serializeTime = serializeComplete - start;            
            TimeSpan compressTime = compressComplete - serializeComplete;
            TimeSpan redisTime = setComplete - compressComplete;

            m_log.Info("SetCompressed:Finished String:" + key + 
                ":Redis=" + redisTime.TotalMilliseconds +
                ":Compress=" + compressTime.TotalMilliseconds  +
                ":Serial=" + serializeTime.TotalMilliseconds );
        }

     

        /// <summary>
        /// With T as Object, the binder's set starts from System.Object alone, which has no fields.
        /// A stream that names any other type, apart from core generic collections over object, is
        /// therefore refused, logged and returned as null.
        /// </summary>
        public static object GetXXX(this IDatabase cache, string key)
        {
            return Deserialize<Object>((byte[])cache.StringGet(key));
        }

        public static void Set(this IDatabase cache, string key, object value)
        {
            cache.StringSet(key, Serialize(value));
        }

        /// <summary>
        /// Null gives null. Any other value needs a serializable object graph, or BinaryFormatter
        /// throws to the caller.
        /// </summary>
        static byte[] Serialize(object o)
        {
            if (o == null)
            {
                return null;
            }

            BinaryFormatter binaryFormatter = new BinaryFormatter();
            using (MemoryStream memoryStream = new MemoryStream())
            {
                binaryFormatter.Serialize(memoryStream, o);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Any failure, including a binder refusal or a stored object that cannot be cast to T, is
        /// logged as Fatal and gives default(T), the same result as a null stream.
        /// </summary>
        static T Deserialize<T>(byte[] stream)
        {
            T result = default(T);

            if (stream == null) {
                m_log.Warn("Deserialize:null stream passed - returning empty object");
                return result;
            }
            
            try {
                BinaryFormatter binaryFormatter = new BinaryFormatter();
                binaryFormatter.Binder = new RequestedTypeBinder(typeof(T));
                using (MemoryStream memoryStream = new MemoryStream(stream))
                {
                    result = (T)binaryFormatter.Deserialize(memoryStream);
                    return result;
                }
            } catch (Exception e) {
                m_log.Fatal("Deserialize:" + e.Message);
                m_log.Fatal(e.StackTrace.ToString());
                result = default(T);
            }
            
            return result;
        }

        /// <summary>
        /// Binds only the requested type and the types it is made of (its serialized fields, array
        /// elements and generic arguments, and the core library's generic collection types over
        /// those), so a cache value that names any other type is refused instead of built.
        /// </summary>
        sealed class RequestedTypeBinder : SerializationBinder
        {
            readonly HashSet<Type> m_lstAllowed = new HashSet<Type>();

            public RequestedTypeBinder(Type tRequested)
            {
                Allow(tRequested);
            }

            /// <summary>
            /// Adds t and, recursively, its array element type, its generic arguments and the
            /// declared types of the serialized instance fields of t and of each base class. Add
            /// returns false for types already present, which ends the walk on self-referencing
            /// types. For class A with fields B b and int[] n, the set gets A, B, int[] and int,
            /// then whatever B's fields add. Only declared field types are added, so a subclass
            /// held in a base-typed field is refused unless it is reached another way. Base classes
            /// are searched for fields but not added themselves.
            /// </summary>
            void Allow(Type t)
            {
                if (t == null || !m_lstAllowed.Add(t))
                    return;
                Allow(t.GetElementType());
                foreach (Type tArg in t.IsGenericType ? t.GetGenericArguments() : Type.EmptyTypes)
                    Allow(tArg);
                // DeclaredOnly, combined with the walk up BaseType, picks up private fields of
                // base classes, which GetFields on the derived type alone does not return.
                for (Type tBase = t; tBase != null; tBase = tBase.BaseType)
                    foreach (FieldInfo objField in tBase.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!objField.IsNotSerialized)
                            Allow(objField.FieldType);
            }

            /// <summary>
            /// Receives type names read by BinaryFormatter. It returns the type only if it is in
            /// the set, or if it is a generic type from the core library's
            /// System.Collections.Generic namespace whose generic arguments are all in the set. For
            /// example, List&lt;A&gt; passes when A is allowed, but Dictionary&lt;string, A&gt;
            /// also needs string in the set. Anything else, including a name that does not resolve,
            /// throws SerializationException, which Deserialize turns into default(T).
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type t = Type.GetType(typeName + ", " + assemblyName);
                bool bCoreCollection = t != null && t.IsGenericType && t.Assembly == typeof(object).Assembly
                    && t.Namespace == "System.Collections.Generic" && t.GetGenericArguments().All(m_lstAllowed.Contains);
                if (t == null || !(bCoreCollection || m_lstAllowed.Contains(t)))
                    throw new SerializationException("Type not expected in this cache value:" + typeName);
                return t;
            }
        }

        // ##### TO JSON ####
        public static String JSONSerialize(object o)
        {
            if (o == null)
            {
                return null;
            }

            // Reference preservation writes $id on each object and $ref for repeats, so an object
            // reached twice is written once and a reference cycle does not stop serialization.
            var pref = new JsonSerializerSettings { PreserveReferencesHandling = PreserveReferencesHandling.Objects };
            return JsonConvert.SerializeObject(o, Formatting.Indented, pref);
        }

        /// <summary>
        /// Deserializes with two converters: one builds DirectoryFunctions_GraphAPI wherever
        /// DirectoryFunctions is expected, and the other is constructed with the ordinal
        /// case-insensitive string comparer. An empty string, malformed JSON or any other exception
        /// is logged and gives default(T).
        /// </summary>
        public static T JSONDeserialize<T>(String strIn)
        {
            T obj;

            if (strIn == "")
            {
                m_log.Warn("JSONDeserialize:null stream passed - returning empty object");
                return default(T);
            }

            try
            {

                var settings = new JsonSerializerSettings();

                // Handle the Directory Functions seperately.           
                settings.Converters.Add(new DirectoryConverterAzure());
                settings.Converters.Add(new CustomComparerDictionaryCreationConverter<string>(StringComparer.OrdinalIgnoreCase));
                obj = JsonConvert.DeserializeObject<T>(strIn, settings);

                return obj;
            }
            catch (Exception e)
            {
                m_log.Fatal("JSONDeserialize:" + e.Message);
                m_log.Fatal(e.StackTrace.ToString());
                obj = default(T);
            }

            return obj;
        }

        /// <summary>
        /// Reads the JSON form from Redis through JSONGetCompressed, and reads the local copy only
        /// if that call throws. A key that is merely missing makes JSONGetCompressed return
        /// default(T) without throwing, so the file is not used in that case. If the file is
        /// absent, fails to read or deserializes to null, Redis is tried once more, and an
        /// exception from that second call reaches the caller.
        /// </summary>
        public static T JSONGetCompressedFileCheck<T>(this IDatabase cache, string key)
        {
          
      
            // The key goes into the file name as is, so it must be valid in a Windows file name.
            // For example, key cfg maps to c:\AZRedCache\cfg.txt, the same path JSONGetCompressed
            // writes.
            var filePath = @"c:\AZRedCache\" + key + ".txt";
            // Redis holds the current value, so it is read first; the local copy that
            // JSONGetCompressed writes is read only when Redis cannot be reached.
            try
            {
                return JSONGetCompressed<T>(cache, key);
            }
            catch (Exception ex)
            {
                m_log.Error("JSONGetCompressedFileCheck:Redis failed:" + ex.Message);
            }
            if (File.Exists(filePath))
            {
                // We have a cache file !!
                // Let see if we can load that :)
                try
                {
                
                    // The file holds the decompressed UTF-8 JSON, not the GZip bytes, so it is
                    // decoded without Decompress.
                    var bytes = File.ReadAllBytes(filePath);
               
                    string decompressed = Encoding.UTF8.GetString(bytes);
                    m_log.Info("JSONGetCompressed:Converted String:" + key);
                    T objFromFile = JSONDeserialize<T>(decompressed);
                    if (objFromFile == null)
                    {
                        m_log.Error("Failed to deserlaite temp cache2:" + filePath);
                        return JSONGetCompressed<T>(cache, key);
                    }

                    m_log.Info("Loaded cache from file:" + filePath);
                    return objFromFile;
                }
                catch (Exception ex)
                {
                    m_log.Error("Failed to deserlaite temp cache:" + ex.Message);
                }
                return JSONGetCompressed<T>(cache, key);


            } else
            {
                // No Cache File, get from redis and some to write one.
                return JSONGetCompressed<T>(cache, key);
            }


        }

        /// <summary>
        /// Reads the GZip-compressed JSON written by JSONSetCompressed and saves the decompressed
        /// JSON to c:\AZRedCache\&lt;key&gt;.txt. It then decodes the JSON as UTF-8 and
        /// deserializes it. A missing key returns default(T) and leaves any existing file alone.
        /// Errors from Redis or Decompress are not caught, which is what lets
        /// JSONGetCompressedFileCheck fall back to the file.
        /// </summary>
        public static T JSONGetCompressed<T>(this IDatabase cache, string key)
        {
            DateTime start = DateTime.Now;

            m_log.Info("JSONGetCompressed:Getting String:" + key);

            var task = cache.StringGetAsync(key);
            var bytes = (byte[])cache.Wait(task);

            

            if (bytes == null)
            {
                m_log.Warn("JSONGetCompressed:String Get returned null data:" + key);
                return default(T);
            }

            DateTime redisReceived = DateTime.Now;

            byte[] decompressed = Decompress(bytes);
            m_log.Info("JSONGetCompressed:Decompressed String:" + key);
            DateTime DecompressComplete = DateTime.Now;
     
            try
            {
                // File errors are only logged, so a failed local save never stops the Redis value
                // from being returned.
                System.IO.Directory.CreateDirectory(@"c:\AZRedCache");
                var filePath = @"c:\AZRedCache\" + key + ".txt";
                if(File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                File.WriteAllBytes(filePath, decompressed);
            } catch(Exception ex)
            {
                m_log.Error("Failed to save cache:" + ex.Message);
            }

            string str =  Encoding.UTF8.GetString(decompressed);
            
            m_log.Info("JSONGetCompressed:Converted String:" + key);
            T ret = JSONDeserialize<T>(str);
            m_log.Info("JSONGetCompressed:Completed:" + key);
            DateTime DeserializeComplete = DateTime.Now;

            TimeSpan RedisTotalTime = redisReceived - start;
            TimeSpan RedisDecompressed = DecompressComplete - redisReceived;
            TimeSpan RedisDeserialized = DeserializeComplete - DecompressComplete;

            m_log.Info("JSONGetCompressed:Finished String:" + key + 
                ":Redis=" + RedisTotalTime.TotalMilliseconds + 
                ":Compress=" + RedisDecompressed.TotalMilliseconds +
                ":Serial=" + RedisDeserialized.TotalMilliseconds);

            return ret;
        }

        /// <summary>
        /// Serializes the value to JSON, encodes it as UTF-8, GZip-compresses it and stores it
        /// under the key. A null value writes nothing, and the empty check also keeps Compress from
        /// receiving an empty array.
        /// </summary>
        public static void JSONSetCompressed(this IDatabase cache, string key, object value)
        {
            DateTime start = DateTime.Now;

            var rawData = JSONSerialize(value);
            DateTime serializeComplete = DateTime.Now;

            if (string.IsNullOrEmpty(rawData))
            {
                m_log.Warn("JSONSetCompressed:String Set called with null data:" + key);
                return;
            }
            
            var compressed = Compress(System.Text.Encoding.UTF8.GetBytes(rawData));
            

            DateTime compressComplete = DateTime.Now;

            cache.StringSet(key, compressed);

            DateTime setComplete = DateTime.Now;

            TimeSpan serializeTime = serializeComplete - start;
            TimeSpan compressTime = compressComplete - serializeComplete;
            TimeSpan redisTime = setComplete - compressComplete;

            m_log.Info("SetCompressed:Finished String:" + key +
                ":Redis="    + redisTime.TotalMilliseconds +
                ":Compress=" + compressTime.TotalMilliseconds +
                ":Serial="   + serializeTime.TotalMilliseconds);          
        }

        // ##### TO JSON Hash ####
        public static T JSONGetCompressedHASH<T>(this IDatabase cache, string key, string strField)
        {
            // Reads one hash field in the form JSONSetCompressedHASH writes. Unlike
            // JSONGetCompressed, it keeps no local file copy and logs no timings; a missing key or
            // field gives default(T).
            m_log.Info("JSONGetCompressedHASH:Getting String:" + key + ":" + strField);

            var task = cache.HashGetAsync(key, strField);
            var bytes = (byte[])cache.Wait(task);

            if (bytes == null)
            {
                m_log.Warn("JSONGetCompressedHASH:String Get returned null data:" + key + ":" + strField);
                return default(T);
            }
                        
            // A Decompress error reaches the caller, while a JSON error becomes default(T).
            return JSONDeserialize<T>(Encoding.UTF8.GetString(Decompress(bytes)));
        }

        public static void JSONSetCompressedHASH(this IDatabase cache, string key, string strField, object value)
        {
            var rawData = JSONSerialize(value);
            
            if (string.IsNullOrEmpty(rawData))
            {
                m_log.Warn("JSONSetCompressedHASH:String Set called with null data:" + key + ":" + strField);
                return;
            }

            var compressed = Compress(System.Text.Encoding.UTF8.GetBytes(rawData));

            // The returned task is not awaited, so the method returns without waiting for the
            // write to finish and never sees its errors.
            cache.HashSetAsync(key, strField, compressed);
        }

    }
}
