/*
 * Shape of Config.json; ReadConfig reads targetPath from it.
 */
namespace AutoUpdate
{
    public class Cls_Config
    {
        public string CompanyName { get; set; }
        public string targetPath { get; set; }
    }
}
