/*
 * Runs tasks synchronously: _on_new_task calls process_tasks at once, Start, Stop and Dispose do
 * nothing, and IsActive is always true.
 */
using IxteTo.ActiveObject;

namespace PaperTrading.Engine
{
    class ActiveObjectStub : ActiveObject
    {
        public override void Start()
        {
        }

        public override void Stop(bool _execute_all_funcs)
        {
        }

        public override bool IsActive { get { return true; } }

        protected override void _on_new_task(ITask _func)
        {
            process_tasks();
        }

        public override void Dispose()
        {
        }
    }
}
