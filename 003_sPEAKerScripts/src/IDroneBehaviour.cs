/*
 * Contract for drone behaviours: entering (with a driver flag that defaults to true), exiting,
 * per-update work, an entry check and a name.
 */
namespace sPEAKer.Scripts {
    public interface IDroneBehaviour {
        void OnEnter(DroneBehaviour drone, bool isDriver = true);
        void OnExit(DroneBehaviour drone);
        void UpdateBehaviour(DroneBehaviour drone);
        bool CanEnterBehaviour(DroneBehaviour drone);
        string GetBehaviourName();
    }
}
