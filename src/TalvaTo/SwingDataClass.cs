using System;
using UnityEngine;

namespace TalvaTo
{
    /// <summary>
    /// One sample of a saved swing: time and roll angle as strings (like every number of the saved
    /// swing), the sensor quaternion, accel and gyro, and the displacement of that sample.
    /// </summary>
    [Serializable]
    public struct KeyFrameDataStruct
    {
        public string Time;
        public string Angle;
        public Quaternion Quater;
        public Vector3 Accel;
        public Vector3 Gyro;
        public float displacement;
    }

    /// <summary>
    /// The saved swing (Recordings/Swing*.json and the upload): who swung, with which club, the
    /// analysed values and the key frames. Numbers are written with ToString(), so they follow
    /// the current culture; SwingServerCopy normalises them for the server.
    /// </summary>
    [Serializable]
    public class SwingDataClass
    {
        public string ID;
        public int type;            // 0=Hard 1=Normal 2=Easy
        public int sex;
        public float height;
        public float weight;
        public int main;            // 0 = 오른손, 1 = 왼손
        public int Club;
        public string GameClub;
        public string TopTime;
        public string ImpactTime;
        public string TotalTime;
        public string saveTime;
        public string FaceAngle;
        public string PathAngle;
        public string Speed;
        public string AttackAngle;
        public string SpinLoft;
        public string SmashFactor;
        public string Tempo;
        public string Ball;
        public string AddressClubX;
        public string AddressClubY;
        public string AddressClubZ;
        public string ImpactClubX;
        public string ImpactClubZ;
        public string TotalDistance;
        public string CarryDistance;
        public string Place;
        public int ArraySize;
        public KeyFrameDataStruct[] KFDS;

        public SwingDataClass() { }

        /// <summary>
        /// Fills the swing's values and keeps the key frames that createKFDS/KFDSinit put in.
        /// </summary>
        public void SwingDataReset(string _ID, int _type, int _sex, float _height, float _weight, int _main, int _club,
            string _gameClub, float _topTime, float _impactTime, float _totalTime, string _saveTime,
            float _faceAngle, float _pathAngle, float _speed, float _attackAngle, float _spinLoft, float _smashFactor,
            float _tempo, string _ball, float _addressClubX, float _addressClubY, float _addressClubZ,
            float _impactClubX, float _impactClubZ, float _totalDistance, float _carryDistance)
        {
            ID = _ID;
            type = _type;
            sex = _sex;
            height = _height;
            weight = _weight;
            main = _main;
            Club = _club;
            GameClub = _gameClub;
            TopTime = _topTime.ToString();
            ImpactTime = _impactTime.ToString();
            TotalTime = _totalTime.ToString();
            saveTime = _saveTime;
            FaceAngle = _faceAngle.ToString();
            PathAngle = _pathAngle.ToString();
            Speed = _speed.ToString();
            AttackAngle = _attackAngle.ToString();
            SpinLoft = _spinLoft.ToString();
            SmashFactor = _smashFactor.ToString();
            Tempo = _tempo.ToString();
            Ball = _ball;
            AddressClubX = _addressClubX.ToString();
            AddressClubY = _addressClubY.ToString();
            AddressClubZ = _addressClubZ.ToString();
            ImpactClubX = _impactClubX.ToString();
            ImpactClubZ = _impactClubZ.ToString();
            TotalDistance = _totalDistance.ToString();
            CarryDistance = _carryDistance.ToString();
            if (KFDS == null)
                createKFDS(0);
        }

        /// <summary>
        /// Same values, with room for arraySize key frames that the caller then fills with KFDSinit.
        /// </summary>
        public void SwingDataReset(string _ID, int _type, int _sex, float _height, float _weight, int _main, int _club,
            string _gameClub, float _topTime, float _impactTime, float _totalTime, int _arraySize, string _saveTime,
            float _faceAngle, float _pathAngle, float _speed, float _attackAngle, float _spinLoft, float _smashFactor,
            float _tempo, string _ball, float _addressClubX, float _addressClubY, float _addressClubZ,
            float _impactClubX, float _impactClubZ, float _totalDistance, float _carryDistance)
        {
            createKFDS(_arraySize);
            SwingDataReset(_ID, _type, _sex, _height, _weight, _main, _club, _gameClub, _topTime, _impactTime, _totalTime,
                _saveTime, _faceAngle, _pathAngle, _speed, _attackAngle, _spinLoft, _smashFactor, _tempo, _ball,
                _addressClubX, _addressClubY, _addressClubZ, _impactClubX, _impactClubZ, _totalDistance, _carryDistance);
        }

        /// <summary>Room for size key frames; ArraySize follows.</summary>
        public void createKFDS(int size)
        {
            KFDS = new KeyFrameDataStruct[size];
            ArraySize = size;
        }

        /// <summary>Fills key frame index; an index past the array is ignored.</summary>
        public void KFDSinit(int index, float time, float angle, Quaternion quater, Vector3 accel, Vector3 gyro, float displacement)
        {
            if (KFDS == null || index < 0 || index >= KFDS.Length)
                return;
            KFDS[index].Time = time.ToString();
            KFDS[index].Angle = angle.ToString();
            KFDS[index].Quater = quater;
            KFDS[index].Accel = accel;
            KFDS[index].Gyro = gyro;
            KFDS[index].displacement = displacement;
        }
    }
}
