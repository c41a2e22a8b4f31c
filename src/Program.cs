/*
 * Entry point: hands the arguments to SwUploader and runs the whole upload.
 */
namespace sw_uploader
{
    class Program
    {
        public static void Main(string[] args)
        {
            SwUploader upload = new SwUploader(args);

            upload.Run();
        }

        
    }
    
}
