/*
 * Plain descriptor holding a task's code, name and description.
 */
namespace AgentCore
{
    public class Task
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

    }
}
