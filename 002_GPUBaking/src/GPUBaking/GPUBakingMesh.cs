/*
 * Holds two serialized flags, CastAO and ReceiveAO, both true by default, as per-object settings;
 * it has no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.Rendering;

using System.Linq.Expressions;

namespace GPUBaking
{
    public class GPUBakingMesh : MonoBehaviour
    {
        [SerializeField] private bool _castAO = true;
        [SerializeField] private bool _receiveAO = true;

        void Start()
        {
        }

        public bool CastAO { get => _castAO; set => _castAO = value; }
        public bool ReceiveAO { get => _receiveAO; set => _receiveAO = value; }
    }
}
