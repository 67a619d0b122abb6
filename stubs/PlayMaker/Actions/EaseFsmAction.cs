// Stand-in for PlayMaker's HutongGames.PlayMaker.Actions.EaseFsmAction: eases float values from->to over time (iTween easing), then flags finishAction.
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
    public abstract partial class EaseFsmAction : FsmStateAction
    {
        public enum EaseType
        {
            easeInQuad, easeOutQuad, easeInOutQuad, easeInCubic, easeOutCubic, easeInOutCubic, easeInQuart, easeOutQuart, easeInOutQuart,
            easeInQuint, easeOutQuint, easeInOutQuint, easeInSine, easeOutSine, easeInOutSine, easeInExpo, easeOutExpo, easeInOutExpo,
            easeInCirc, easeOutCirc, easeInOutCirc, linear, spring, bounce, easeInBack, easeOutBack, easeInOutBack, elastic, punch
        }
        protected delegate float EasingFunction(float start, float end, float value);

        [RequiredField] public FsmFloat time;
        public FsmFloat speed;
        public FsmFloat delay;
        public EaseType easeType = EaseType.linear;
        public FsmBool reverse;
        public FsmEvent finishEvent;
        public bool realTime;

        protected EasingFunction ease;
        protected float runningTime, lastTime, startTime, deltaTime, delayTime, percentage;
        protected float[] fromFloats = new float[0];
        protected float[] toFloats = new float[0];
        protected float[] resultFloats = new float[0];
        protected bool finishAction, start, finished, isRunning;

        public override void Reset()
        {
            easeType = EaseType.linear;
            time = new FsmFloat { Value = 1f };
            delay = new FsmFloat { UseVariable = true };
            speed = new FsmFloat { UseVariable = true };
            reverse = new FsmBool { Value = false };
            realTime = false;
            finishEvent = null;
            ease = null;
            runningTime = lastTime = percentage = 0f;
            fromFloats = new float[0]; toFloats = new float[0]; resultFloats = new float[0];
            finishAction = start = finished = isRunning = false;
        }

        public override void OnEnter()
        {
            finished = false;
            isRunning = false;
            SetEasingFunction();
            runningTime = 0f;
            percentage = reverse.IsNone ? 0f : (reverse.Value ? 1f : 0f);
            finishAction = false;
            startTime = Time.realtimeSinceStartup;
            lastTime = 0f;
            delayTime = delay.IsNone ? 0f : delay.Value;
            start = true;
        }

        public override void OnUpdate()
        {
            if (start && !isRunning)
            {
                if (delayTime >= 0f)
                {
                    if (realTime)
                    {
                        deltaTime = Time.realtimeSinceStartup - startTime - lastTime;
                        lastTime = Time.realtimeSinceStartup - startTime;
                        delayTime -= deltaTime;
                    }
                    else delayTime -= Time.deltaTime;
                }
                else
                {
                    isRunning = true;
                    start = false;
                    startTime = Time.realtimeSinceStartup;
                    lastTime = 0f;
                }
            }
            if (isRunning && !finished)
            {
                bool forward = reverse.IsNone || !reverse.Value;
                UpdatePercentage();
                if (forward ? percentage < 1f : percentage > 0f)
                {
                    for (int i = 0; i < fromFloats.Length; i++) resultFloats[i] = ease(fromFloats[i], toFloats[i], percentage);
                }
                else
                {
                    finishAction = true;
                    finished = true;
                    isRunning = false;
                }
            }
        }

        protected void UpdatePercentage()
        {
            float dt;
            if (realTime)
            {
                deltaTime = Time.realtimeSinceStartup - startTime - lastTime;
                lastTime = Time.realtimeSinceStartup - startTime;
                dt = deltaTime;
            }
            else dt = Time.deltaTime;
            runningTime += speed.IsNone ? dt : dt * speed.Value;
            percentage = reverse.IsNone || !reverse.Value ? runningTime / time.Value : 1f - runningTime / time.Value;
        }

        protected void SetEasingFunction()
        {
            switch (easeType)
            {
                case EaseType.easeInQuad: ease = easeInQuad; break;
                case EaseType.easeOutQuad: ease = easeOutQuad; break;
                case EaseType.easeInOutQuad: ease = easeInOutQuad; break;
                case EaseType.easeInCubic: ease = easeInCubic; break;
                case EaseType.easeOutCubic: ease = easeOutCubic; break;
                case EaseType.easeInOutCubic: ease = easeInOutCubic; break;
                case EaseType.easeInQuart: ease = easeInQuart; break;
                case EaseType.easeOutQuart: ease = easeOutQuart; break;
                case EaseType.easeInOutQuart: ease = easeInOutQuart; break;
                case EaseType.easeInQuint: ease = easeInQuint; break;
                case EaseType.easeOutQuint: ease = easeOutQuint; break;
                case EaseType.easeInOutQuint: ease = easeInOutQuint; break;
                case EaseType.easeInSine: ease = easeInSine; break;
                case EaseType.easeOutSine: ease = easeOutSine; break;
                case EaseType.easeInOutSine: ease = easeInOutSine; break;
                case EaseType.easeInExpo: ease = easeInExpo; break;
                case EaseType.easeOutExpo: ease = easeOutExpo; break;
                case EaseType.easeInOutExpo: ease = easeInOutExpo; break;
                case EaseType.easeInCirc: ease = easeInCirc; break;
                case EaseType.easeOutCirc: ease = easeOutCirc; break;
                case EaseType.easeInOutCirc: ease = easeInOutCirc; break;
                case EaseType.spring: ease = spring; break;
                case EaseType.bounce: ease = bounce; break;
                case EaseType.easeInBack: ease = easeInBack; break;
                case EaseType.easeOutBack: ease = easeOutBack; break;
                case EaseType.easeInOutBack: ease = easeInOutBack; break;
                case EaseType.elastic: ease = elastic; break;
                default: ease = linear; break;
            }
        }

        protected float linear(float start, float end, float value) => Mathf.Lerp(start, end, value);
        protected float spring(float start, float end, float value)
        {
            value = Mathf.Clamp01(value);
            value = (Mathf.Sin(value * Mathf.PI * (0.2f + 2.5f * value * value * value)) * Mathf.Pow(1f - value, 2.2f) + value) * (1f + 1.2f * (1f - value));
            return start + (end - start) * value;
        }
        protected float easeInQuad(float start, float end, float value) { end -= start; return end * value * value + start; }
        protected float easeOutQuad(float start, float end, float value) { end -= start; return -end * value * (value - 2f) + start; }
        protected float easeInOutQuad(float start, float end, float value)
        {
            value /= 0.5f; end -= start;
            if (value < 1f) return end / 2f * value * value + start;
            value--; return -end / 2f * (value * (value - 2f) - 1f) + start;
        }
        protected float easeInCubic(float start, float end, float value) { end -= start; return end * value * value * value + start; }
        protected float easeOutCubic(float start, float end, float value) { value--; end -= start; return end * (value * value * value + 1f) + start; }
        protected float easeInOutCubic(float start, float end, float value)
        {
            value /= 0.5f; end -= start;
            if (value < 1f) return end / 2f * value * value * value + start;
            value -= 2f; return end / 2f * (value * value * value + 2f) + start;
        }
        protected float easeInQuart(float start, float end, float value) { end -= start; return end * value * value * value * value + start; }
        protected float easeOutQuart(float start, float end, float value) { value--; end -= start; return -end * (value * value * value * value - 1f) + start; }
        protected float easeInOutQuart(float start, float end, float value)
        {
            value /= 0.5f; end -= start;
            if (value < 1f) return end / 2f * value * value * value * value + start;
            value -= 2f; return -end / 2f * (value * value * value * value - 2f) + start;
        }
        protected float easeInQuint(float start, float end, float value) { end -= start; return end * value * value * value * value * value + start; }
        protected float easeOutQuint(float start, float end, float value) { value--; end -= start; return end * (value * value * value * value * value + 1f) + start; }
        protected float easeInOutQuint(float start, float end, float value)
        {
            value /= 0.5f; end -= start;
            if (value < 1f) return end / 2f * value * value * value * value * value + start;
            value -= 2f; return end / 2f * (value * value * value * value * value + 2f) + start;
        }
        protected float easeInSine(float start, float end, float value) { end -= start; return -end * Mathf.Cos(value * (Mathf.PI / 2f)) + end + start; }
        protected float easeOutSine(float start, float end, float value) { end -= start; return end * Mathf.Sin(value * (Mathf.PI / 2f)) + start; }
        protected float easeInOutSine(float start, float end, float value) { end -= start; return -end / 2f * (Mathf.Cos(Mathf.PI * value) - 1f) + start; }
        protected float easeInExpo(float start, float end, float value) { end -= start; return end * Mathf.Pow(2f, 10f * (value - 1f)) + start; }
        protected float easeOutExpo(float start, float end, float value) { end -= start; return end * (-Mathf.Pow(2f, -10f * value) + 1f) + start; }
        protected float easeInOutExpo(float start, float end, float value)
        {
            value /= 0.5f; end -= start;
            if (value < 1f) return end / 2f * Mathf.Pow(2f, 10f * (value - 1f)) + start;
            value--; return end / 2f * (-Mathf.Pow(2f, -10f * value) + 2f) + start;
        }
        protected float easeInCirc(float start, float end, float value) { end -= start; return -end * (Mathf.Sqrt(1f - value * value) - 1f) + start; }
        protected float easeOutCirc(float start, float end, float value) { value--; end -= start; return end * Mathf.Sqrt(1f - value * value) + start; }
        protected float easeInOutCirc(float start, float end, float value)
        {
            value /= 0.5f; end -= start;
            if (value < 1f) return -end / 2f * (Mathf.Sqrt(1f - value * value) - 1f) + start;
            value -= 2f; return end / 2f * (Mathf.Sqrt(1f - value * value) + 1f) + start;
        }
        protected float bounce(float start, float end, float value)
        {
            end -= start;
            if (value < 1f / 2.75f) return end * (7.5625f * value * value) + start;
            if (value < 2f / 2.75f) { value -= 1.5f / 2.75f; return end * (7.5625f * value * value + 0.75f) + start; }
            if (value < 2.5f / 2.75f) { value -= 2.25f / 2.75f; return end * (7.5625f * value * value + 0.9375f) + start; }
            value -= 2.625f / 2.75f; return end * (7.5625f * value * value + 0.984375f) + start;
        }
        protected float easeInBack(float start, float end, float value) { end -= start; const float s = 1.70158f; return end * value * value * ((s + 1f) * value - s) + start; }
        protected float easeOutBack(float start, float end, float value) { const float s = 1.70158f; end -= start; value -= 1f; return end * (value * value * ((s + 1f) * value + s) + 1f) + start; }
        protected float easeInOutBack(float start, float end, float value)
        {
            float s = 1.70158f * 1.525f; end -= start; value /= 0.5f;
            if (value < 1f) return end / 2f * (value * value * ((s + 1f) * value - s)) + start;
            value -= 2f; return end / 2f * (value * value * ((s + 1f) * value + s) + 2f) + start;
        }
        protected float elastic(float start, float end, float value)
        {
            end -= start;
            const float p = 0.3f;
            if (value == 0f) return start;
            if (value == 1f) return start + end;
            float a = end, s = p / 4f;
            return a * Mathf.Pow(2f, -10f * value) * Mathf.Sin((value - s) * (2f * Mathf.PI) / p) + end + start;
        }
    }
}
