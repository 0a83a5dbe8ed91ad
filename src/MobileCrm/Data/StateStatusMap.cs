/*
 * Read-only record pairing a status code with its state code and that state's invariant name, all
 * set in the constructor.
 */
namespace MobileCrm.Data
{
    public class StateStatusMap
    {
        public int Status { get; private set; }
        public int State { get; private set; }
        public string StateInvariantName { get; private set; }

        public StateStatusMap(int status, int state, string stateInvariantName)
        {
            this.Status = status;
            this.State = state;
	        this.StateInvariantName = stateInvariantName;
        }
    }
}
